using System.Text.RegularExpressions;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Parsing;

/// <summary>Komut satırında hem gerçek yolu (Path) hem de gerçekten çalıştırılacak (Host) programı yakalar.</summary>
public sealed record CommandTarget(CommandTargetKind Kind, string? Path, string? Arguments, string? Host = null, string? HostArguments = null)
{
    /// <summary>
    /// The shared empty result; Resolve returns this same instance for blank input and for a
    /// command line whose target cleans to nothing.
    /// </summary>
    public static readonly CommandTarget None = new(CommandTargetKind.Empty, null, "", null);

    /// <summary>
    /// Güvenlik duvarı kuralı, kayıt temizliği gibi kararların dayandığı hedef: ev sahibi biliniyorsa odur —
    /// kural yardımcı DLL'in değil rundll32'nin üzerine kurulmalıdır, yoksa düzeltme yanlış yere gider.
    /// </summary>
    public (string Path, string? Arguments) Launchable =>
        Host != null ? (Host, HostArguments ?? "") : (Path ?? "", Arguments);
}

/// <summary>
/// Kayıttaki komut satırlarından çalıştırılacak hedefi çözer. Tırnaksız, boşluklu yollar için
/// dosya varlığı denetimi verildiyse boşluklar boyunca aday yollar denenir; yoksa yürütülebilir
/// uzantının bittiği yer yolun sonu sayılır.
/// </summary>
public static class RegistryPathResolver
{
    // Yürütülebilir uzantı; ardından satır sonu, boşluk, virgül ya da tırnak gelmelidir.
    static readonly Regex ExecutableExtension = new(
        @"\.(exe|com|bat|cmd|scr|dll|msc|cpl|ocx)(?=$|[\s,""])", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched against the bare file name with case ignored, so both "CMD.EXE" and "cmd" count.
    /// </summary>
    static readonly HashSet<string> Interpreters = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe","cmd","powershell.exe","powershell","pwsh.exe","pwsh","wscript.exe","wscript",
        "cscript.exe","cscript","explorer.exe","explorer","mshta.exe","mshta","java.exe","javaw.exe",
        "python.exe","pythonw.exe","conhost.exe",
    };

    /// <summary>Komut satırından güvenlik için gerekli gerçek dosya, başlatan süreç ve argümanları çıkarır.</summary>
    public static CommandTarget Resolve(string? commandLine, Func<string, string>? expandEnvironment = null, Func<string, bool>? fileExists = null)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return CommandTarget.None;
        var expand = expandEnvironment ?? Environment.ExpandEnvironmentVariables;

        string raw;
        // An ArgumentException from the expander falls back to the trimmed text without expansion
        // rather than failing the whole resolve.
        try { raw = expand(commandLine.Trim()); } catch (ArgumentException) { raw = commandLine.Trim(); }
        // NT yolu öneki `\??\` atılır.
        if (raw.StartsWith(@"\??\", StringComparison.Ordinal)) raw = raw[4..];

        var (head, rest) = SplitHead(raw, fileExists);
        head = WinPath.Clean(head);
        if (head.Length == 0) return CommandTarget.None;

        string name = WinPath.FileName(head);

        // msiexec ile çalıştırılan kurucular ayrı bir türle döner.
        if (name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
            return new(CommandTargetKind.MsiExec, head, rest);

        // rundll32 argümanı: `dll,FonksiyonAdı [argümanlar]` — hedef DLL'dir, rundll32 ise ev sahibi olarak tutulur.
        if (name.Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("rundll32", StringComparison.OrdinalIgnoreCase))
        {
            // The rundll32 arguments are split a second time to isolate the DLL; the entry point
            // after the comma is then cut off, so "shell32.dll,Control_RunDLL" gives
            // "shell32.dll".
            var (dll, dllArgs) = SplitHead(rest, fileExists);
            dll = WinPath.Clean(dll);
            int comma = dll.IndexOf(',');
            if (comma >= 0) dll = dll[..comma].Trim();
            // With no DLL named, rundll32 itself is reported as an interpreter; otherwise the DLL
            // is the Path and rundll32 becomes the Host.
            return dll.Length == 0 ? new(CommandTargetKind.Interpreter, head, rest) : new(WinPath.IsRooted(dll) ? CommandTargetKind.Path : CommandTargetKind.Host, dll, dllArgs, head, rest);
        }

        if (Interpreters.Contains(name))
            return new(CommandTargetKind.Interpreter, head, rest);

        return new(WinPath.IsRooted(head) ? CommandTargetKind.Path : CommandTargetKind.Host, head, rest);
    }

    /// <summary>Yalnızca hedef yolu döndürür.</summary>
    public static string? ExtractExecutable(string? commandLine, Func<string, string>? expandEnvironment = null, Func<string, bool>? fileExists = null)
        => Resolve(commandLine, expandEnvironment, fileExists).Path;

    /// <summary>Komut satırını "hedef" ile "geri kalan argümanlar"a ayırır; argüman bölmesi bu karardan ayrıdır.</summary>
    public static (string Target, string Remainder) SplitHead(string s, Func<string, bool>? fileExists = null)
    {
        s = s.TrimStart();
        if (s.Length == 0) return ("", "");

        if (s[0] == '"')
        {
            int close = s.IndexOf('"', 1);
            // An unclosed quote takes the rest of the line as the target and leaves no arguments.
            return close >= 0 ? (s[1..close], s[(close + 1)..].TrimStart()) : (s[1..], "");
        }
        int space = s.IndexOfAny(new[] { ' ', '\t' });
        string firstToken = space < 0 ? s : s[..space];
        string restAfterToken = space < 0 ? "" : s[(space + 1)..].TrimStart();

        // Uzantısı tanıdık ya da kökten yazılmamış ilk parça ("powershell.exe -Command ...") doğrudan
        // hedeftir; disk taraması gereksizdir.
        if (WinPath.HasExecutableExtension(firstToken) || !WinPath.IsRooted(firstToken))
            return (firstToken, restAfterToken);

        if (fileExists != null)
        {
            // Tries prefixes ending at each space, shortest first. For "C:\Program Files\App\run
            // -x" it tests "C:\Program", then "C:\Program Files\App\run", and stops at the first
            // that exists.
            int scan = 0;
            while (true)
            {
                int next = s.IndexOf(' ', scan);
                string candidate = next < 0 ? s : s[..next];
                // Prefixes of 3 characters or fewer, such as a bare "C:\", are never tested as
                // files.
                if (candidate.Length > 3)
                {
                    if (fileExists(candidate)) return (candidate, next < 0 ? "" : s[(next + 1)..].TrimStart());
                    // Also tries the prefix with ".exe" added, since commands often leave out the
                    // extension.
                    if (!WinPath.HasExecutableExtension(candidate) && fileExists(candidate + ".exe"))
                        return (candidate + ".exe", next < 0 ? "" : s[(next + 1)..].TrimStart());
                }
                if (next < 0) break;
                scan = next + 1;
            }
        }

        // Used when no file check is given or nothing is found on disk: the first executable
        // extension followed by an end, whitespace, comma or quote marks where the path ends.
        var match = ExecutableExtension.Match(s);
        if (match.Success)
        {
            int end = match.Index + match.Length;
            return (s[..end], s[end..].TrimStart());
        }
        return (firstToken, restAfterToken);
    }
}
