using System;
using System.IO;
using System.Text.Json;
using Vallevan.Core.Settings;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Kullanicinin ayar ekranindaki ac/kapa anahtari. <b>Varsayilan: acik</b> —
/// kullanici tarayicisiyle baglanmak icin ayri bir adim atmamali.
/// </summary>
public sealed class BrowserIntegrationState
{
    public BrowserIntegrationState(string configDir) => FilePath = BrowserIntegrationPaths.StateFile(configDir);

    /// <summary>Durumun tutuldugu tam dosya yolu.</summary>
    public string FilePath { get; }

    /// <summary>
    /// Acik mi? Dosya yoksa, okunamiyorsa, bozuksa ya da <c>etkin</c> alani
    /// <c>false</c> degilse <b>acik</b>.
    /// </summary>
    public bool Enabled
    {
        get
        {
            try
            {
                var text = StateFile.Read(FilePath);
                // Any missing, unreadable or malformed file counts as on; only an explicit JSON
                // false turns the switch off.
                if (text is null) return true;
                using var document = JsonDocument.Parse(text);
                // A non-object root, or an "etkin" value of anything other than false (such as the
                // string "false" or 0), still counts as on.
                return document.RootElement.ValueKind != JsonValueKind.Object
                       || !document.RootElement.TryGetProperty("etkin", out var element)
                       || element.ValueKind != JsonValueKind.False;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                return true;
            }
        }
    }

    /// <summary>Dosyayi yazar; sorun olursa insan okur bir mesaj doner.</summary>
    public string? SetEnabled(bool enabled) => StateFile.Write(FilePath, enabled
        ? "{\"etkin\":true}\n"
        : "{\"etkin\":false}\n");
}
