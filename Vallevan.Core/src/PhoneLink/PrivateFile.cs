using System.Security.AccessControl;
using System.Security.Principal;

namespace Vallevan.Core.PhoneLink;

/// <summary>
/// Yalnız geçerli kullanıcının okuyup yazabildiği dosyalar (özel anahtar,
/// eşli telefon listesi).
/// </summary>
public static class PrivateFile
{
    /// <summary>
    /// İçeriği önce yalnız sahibine açık bir ara dosyaya yazar, sonra
    /// hedefin yerine taşır.
    /// </summary>
    public static void WriteAllText(string path, string content)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(path)!);

        // A staging file left over from an interrupted write is removed because CreateNew below
        // fails if it exists.
        string staging = path + ".yeni";
        if (File.Exists(staging))
        {
            File.Delete(staging);
        }
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
        {
            // On Unix the file is created with mode 0600 from the start, so its content is never
            // readable by others even briefly.
            options.UnixCreateMode =
                UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (FileStream stream = new(staging, options))
        using (StreamWriter writer = new(
            stream,
            new System.Text.UTF8Encoding(false)))
        {
            writer.Write(content);
        }
        // Restrict runs before the move, so the target path never holds content with wider
        // permissions.
        Restrict(staging);
        // Overwriting the target with one move means readers see either the old file or the
        // complete new one.
        File.Move(staging, path, overwrite: true);
    }

    /// <summary>
    /// Windows'ta kalıtımı kapatıp yalnız geçerli kullanıcıya tam yetki
    /// veriyor; diğer sistemlerde dosya kipi sahibine okuma/yazma.
    /// </summary>
    public static void Restrict(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            SecurityIdentifier? owner = WindowsIdentity.GetCurrent().User;
            // Without a user SID nothing is changed and the file keeps its inherited permissions.
            if (owner is null)
            {
                return;
            }
            var rules = new FileSecurity();
            // Inheritance is turned off and the inherited entries are discarded, so only the rule
            // added below applies.
            rules.SetAccessRuleProtection(true, false);
            rules.SetOwner(owner);
            rules.AddAccessRule(new FileSystemAccessRule(
                owner,
                FileSystemRights.FullControl,
                AccessControlType.Allow));
            new FileInfo(path).SetAccessControl(rules);
        }
        else
        {
            File.SetUnixFileMode(
                path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
