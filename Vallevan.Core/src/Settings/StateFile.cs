using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Settings;

/// <summary>Düz metin durum dosyasından okuma-yazma; yazma geçici dosya üzerinden yapılır.</summary>
public static class StateFile
{
    /// <summary>Dosya yoksa boş değer; metin bilgisayarın Unicode olmayan kod sayfasındaki gibi okunmaz (bozulma olmasın diye).</summary>
    public static string? Read(string path)
    {
        if (!File.Exists(path)) return null;

        // ReadAllText detects a BOM and otherwise decodes UTF-8, not the system ANSI code page.
        return File.ReadAllText(path);
    }

    /// <summary>Yazar; başarıda boş değer, yazılamazsa hata iletisini döner.</summary>
    public static string? Write(string path, string content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The content is first written next to the target and then moved over it, so readers
            // see either the old file or the new one, never a half-written one.
            var temp = path + ".yeni";
            File.WriteAllText(temp, content);
            File.Move(temp, path, overwrite: true);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return exception.Message;
        }
    }
}
