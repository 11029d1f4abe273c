/*
 * Holds the rules for scanning right-click menu entries in the registry: which scope keys to
 * search, how scopes are labelled and ordered, and which handlers and verbs count as part of the
 * system. A handler is protected if its CLSID is in a fixed set, its trimmed display name is in a
 * fixed set, or its DLL sits under the system root. A verb is protected if it is in a fixed set or
 * starts with "Windows.". ProtectedClsids is stored in braced upper-case form, so CLSIDs from the
 * registry should pass through NormalizeClsid before IsProtectedHandler. CleanServerPath and
 * VerbDisplayName turn raw registry values into a usable path and a label.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Sağ tık menüsü taraması: kurallar ve gösterim adları.
/// </summary>
public static class ContextMenuRules
{
    /// <summary>Sağ tık tutaçlarının arandığı hedef anahtarlar, gösterim sırasıyla.</summary>
    public static readonly string[] HandlerScopes =
        ["*", "Directory", @"Directory\Background", "Folder", "AllFilesystemObjects", "Drive"];

    /// <summary>Verb'lerin arandığı hedef anahtarlar.</summary>
    public static readonly string[] VerbScopes = ["*", "Directory", @"Directory\Background"];

    /// <summary>shellex/ContextMenuHandlers altındaki sistemin kendi tutaçları.</summary>
    private static readonly HashSet<string> ProtectedClsids = new(StringComparer.OrdinalIgnoreCase)
    {
        "{09799AFB-AD67-11D1-ABCD-00C04FC30936}",
        "{7BA4C740-9E81-11CF-99D3-00AA004AE837}",
        "{F81E9010-6EA4-11CE-A7FF-00AA003CA9F6}",
        "{E2BF9676-5F8F-435C-97EB-11607A5BEDF7}",
        "{09A47860-11B0-4DA5-AFA5-26D86198A780}",
        "{B8CDCB65-B1BF-4B42-9428-1DFDB7EE92AF}",
        "{596AB062-B4D2-4215-9F74-E9109B0A8153}",
        "{9AC9FBE1-E0A2-4AD6-B4EE-E212013EA917}",
        "{A470F8CF-A1E8-4F65-8335-227475AA5C46}",
        "{D6791A63-E7E2-4FEE-BF52-5DED8E86E9B8}",
        "{7AD84985-87B4-4A16-BE58-8B72A5B390F7}"
    };

    /// <summary>Gösterim adıyla tanınan sistem tutaçları.</summary>
    private static readonly HashSet<string> ProtectedHandlerNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Open With", "Open With EncryptionMenu", "Send To", "Sharing",
        "ModernSharing", "UWPSharing", "Library Location", "EncryptionMenu",
        "Encryption Context Menu", "PintoStartScreen", "WorkFolders",
        "Offline Files", "Previous Versions", "Compressed (zipped) Folder",
        "EPP", "BriefcaseMenu", "BitLockerDrive", "PlayTo",
        "Portable Devices Menu", "CopyAsPathMenu", "WSL", "Windows Media Player",
        "FileSyncEx", "Modern Sharing"
    };

    /// <summary>Sistemin kendi işlevleri; silinmez.</summary>
    private static readonly HashSet<string> ProtectedVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "open", "explore", "edit", "print", "printto", "find", "runas", "runasuser",
        "opennewwindow", "opennewprocess", "opennewtab",
        "cmd", "Powershell", "pintohome", "PinToStartScreen",
        "openaselevated",
        "AddToPlaylistVLC"
    };

    /// <summary>Verb'ü devre dışı bırakan değer.</summary>
    public const string LegacyDisableValue = "LegacyDisable";

    /// <summary>Verb'ü yalnız Shift ile açılan menüde gösteren değer.</summary>
    public const string ExtendedValue = "Extended";

    /// <summary>Verb'ü menüden gizleyip yalnız programatik erişime bırakan değer.</summary>
    public const string ProgrammaticAccessOnlyValue = "ProgrammaticAccessOnly";

    /// <summary>Hedef anahtarın gösterim adı.</summary>
    public static string ScopeLabel(string scope) => scope switch
    {
        "*" => L.T("Dosyalar (*)"),
        "Directory" => L.T("Klasörler (Directory)"),
        @"Directory\Background" => L.T("Klasör arka planı"),
        "Folder" => L.T("Klasörler (Folder)"),
        "AllFilesystemObjects" => L.T("Tüm dosya sistemi nesneleri"),
        "Drive" => L.C("disk", "Sürücüler"),
        _ => scope
    };

    /// <summary>Hedef anahtarın sıralama konumu; bilinmeyenler sona düşer.</summary>
    public static int ScopeOrder(string scope)
    {
        // The lookup ignores case, so "directory" gives 1 and "Drive" gives 5. An unknown scope
        // gives HandlerScopes.Length, which is 6, so it sorts after every known scope.
        var index = Array.FindIndex(HandlerScopes, s => s.Equals(scope, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : HandlerScopes.Length;
    }

    /// <summary>
    /// Guid.TryParse accepts the text with or without braces, and the result is rebuilt as
    /// upper-case "D" format wrapped in braces. A lower-case unbraced GUID therefore becomes the
    /// braced upper-case form the protected set holds. Blank or unparsable text gives null.
    /// </summary>
    public static string? NormalizeClsid(string? raw)
    {
        var value = raw?.Trim();
        return string.IsNullOrEmpty(value) || !Guid.TryParse(value, out var guid)
            ? null
            : '{' + guid.ToString("D").ToUpperInvariant() + '}';
    }

    /// <summary>Silinmeyecek tutaçlar: tanınan sistem tutaçları ve Windows\ altındakiler.</summary>
    public static bool IsProtectedHandler(string? clsid, string name, string? dllPath, string systemRoot)
        => (clsid != null && ProtectedClsids.Contains(clsid))
           || ProtectedHandlerNames.Contains(name.Trim())
           || IsUnderSystemRoot(dllPath, systemRoot);

    /// <summary>Vallevan'ın eklediği verb'ü tanır.</summary>
    public static bool IsVallevanVerb(string verb)
        => verb.Trim().Equals("VallevanIleKaldir", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The set lookup trims the verb and ignores case. The "Windows." prefix test also ignores
    /// case.
    /// </summary>
    public static bool IsProtectedVerb(string verb)
        => ProtectedVerbs.Contains(verb.Trim())
           || verb.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank path or blank root gives false, so a handler with no known DLL is not protected on
    /// this ground.
    /// </summary>
    public static bool IsUnderSystemRoot(string? path, string systemRoot)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(systemRoot)) return false;
        // Trailing separators are trimmed and then one separator is appended, so "C:\Windows\" and
        // "C:\Windows" behave the same. The appended separator also keeps "C:\WindowsApps\x.dll"
        // from counting as under "C:\Windows". Both backslash and forward slash are accepted after
        // the root.
        var root = systemRoot.TrimEnd('\\', '/');
        return path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sunucu yolunu ortam değişkenlerini açarak temizler; boş kalırsa null döner.
    /// </summary>
    public static string? CleanServerPath(string? raw, Func<string, string> expand)
    {
        // Blank input gives null before expand is called.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string expanded;
        // If expand throws ArgumentException, the raw text is cleaned instead, so an unexpandable
        // value still yields a path.
        try { expanded = expand(raw); }
        catch (ArgumentException) { expanded = raw; }
        // An empty result after WinPath.Clean is reported as null rather than as an empty string.
        var cleaned = Vallevan.Windows.Platform.WinPath.Clean(expanded);
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>
    /// Verb'ün gösterim adı: önce MUIVerb, sonra varsayılan değer; '@' ile başlayan
    /// kaynak başvuruları atlanır. Hiçbiri kullanılamazsa verb adı döner.
    /// </summary>
    public static string VerbDisplayName(string verb, string? muiVerb, string? defaultValue)
    {
        // MUIVerb is tried before the default value. A candidate starting with '@' is a resource
        // reference and is skipped.
        foreach (var candidate in new[] { muiVerb, defaultValue })
        {
            var value = candidate?.Trim();
            if (string.IsNullOrEmpty(value) || value[0] == '@') continue;
            // Every '&' is removed, so "&Open with Code" shows as "Open with Code". A value that
            // is only "&" ends up empty and falls through to the next candidate, and finally to
            // the verb name itself.
            var name = value.Replace("&", "", StringComparison.Ordinal).Trim();
            if (name.Length > 0) return name;
        }
        return verb;
    }
}
