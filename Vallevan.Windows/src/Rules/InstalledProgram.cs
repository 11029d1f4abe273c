using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;
using System.Text.RegularExpressions;

namespace Vallevan.Windows.Rules;

/// <summary>
/// What will be run to uninstall an entry, and how: the program and its arguments, whether it is an
/// MSI, whether it runs without UI, and the registry line it came from.
/// </summary>
public sealed record UninstallInvocation(string File, string Arguments, bool IsMsi, bool Quiet, string Raw)
{
    /// <summary>
    /// The split is on plain spaces with no quote handling, so a quoted argument containing spaces
    /// comes back as several elements.
    /// </summary>
    public IReadOnlyList<string> ArgumentList => Arguments.Length == 0
        ? Array.Empty<string>()
        : Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>
/// Turns an uninstall entry into exactly one command line.
///
/// Preference order:
///
/// 1. QuietUninstallString as published - the vendor has already decided the program can be removed
///    without UI; an MSI there is completed with /qn /norestart and its ProductCode;
/// 2. an MSI entry goes through msiexec with /qn /norestart plus the ProductCode;
/// 3. the registry UninstallString when it is the only route.
/// </summary>
public static class UninstallCommandSelector
{
    public static UninstallInvocation? Choose(InstalledProgram p, FileProbe files)
    {
        // 1. The vendor's published quiet command, exactly as parsed: an MSI here is completed
        //    (ProductCode, /qn, /norestart) rather than left as the vendor's interactive line.
        if (!string.IsNullOrWhiteSpace(p.QuietUninstallString))
        {
            // When the quiet string cannot be parsed, this step is skipped entirely, and the code
            // goes on to the MSI and UninstallString routes.
            UninstallCommand? quiet = UninstallStringParser.Parse(p.QuietUninstallString!, files.Expand, files.FileExists);

            if (quiet is { IsMsi: true, ProductCode: { } quietCode })
            {
                // The vendor's flags are discarded here; only the product code is kept, with /qn
                // /norestart added.
                return Msi(quietCode, p.QuietUninstallString!);
            }

            if (quiet is not null)
            {
                return new(quiet.File, quiet.Arguments, false, true, p.QuietUninstallString!);
            }
        }

        // 2. An MSI entry, wherever the product code came from.
        string? code = ProductCode(p);
        if (p.WindowsInstaller && code is not null)
        {
            // The raw text only falls back to a synthesized "MsiExec.exe /X{code}" when no
            // UninstallString is recorded.
            return Msi(code, p.UninstallString ?? $"MsiExec.exe /X{code}");
        }

        // 3. The registry's own UninstallString, completed the same way.
        if (!string.IsNullOrWhiteSpace(p.UninstallString))
        {
            UninstallCommand? parsed = UninstallStringParser.Parse(p.UninstallString!, files.Expand, files.FileExists);

            if (parsed is { IsMsi: true, ProductCode: { } parsedCode })
            {
                return Msi(parsedCode, p.UninstallString!);
            }

            if (parsed is not null)
            {
                // Whether it counts as quiet depends only on the arguments, so an interactive
                // uninstaller is reported as not quiet.
                return new(parsed.File, parsed.Arguments, false, UninstallStringParser.LooksSilent(parsed.Arguments), p.UninstallString!);
            }
        }

        return null;
    }

    /// <summary>
    /// Like <see cref="Choose"/>, but passes over the vendor's quiet command and runs msiexec without
    /// /qn, so the uninstaller's own window is shown. Falls back to <see cref="Choose"/>.
    /// </summary>
    public static UninstallInvocation? ChooseInteractive(InstalledProgram p, FileProbe files)
    {
        string? code = ProductCode(p);
        if (p.WindowsInstaller && code is not null)
        {
            return InteractiveMsi(code, p.UninstallString ?? $"MsiExec.exe /X{code}");
        }

        if (!string.IsNullOrWhiteSpace(p.UninstallString))
        {
            UninstallCommand? parsed = UninstallStringParser.Parse(p.UninstallString!, files.Expand, files.FileExists);
            if (parsed is { IsMsi: true, ProductCode: { } parsedCode })
            {
                return InteractiveMsi(parsedCode, p.UninstallString!);
            }

            if (parsed is not null)
            {
                return new(parsed.File, parsed.Arguments, false,
                    UninstallStringParser.LooksSilent(parsed.Arguments), p.UninstallString!);
            }
        }

        // This point is reached only when neither the MSI route nor the UninstallString route
        // produced a command, so the vendor's quiet command is the last resort.
        return Choose(p, files);
    }

    private static UninstallInvocation InteractiveMsi(string code, string raw) =>
        new("msiexec.exe", $"/x {code}", true, false, raw);

    /// <summary>A product code lives on the key as {GUID}, or inside the command line as {GUID}.</summary>
    private static readonly Regex Guid = new(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}",
        RegexOptions.Compiled);

    public static string? ProductCode(InstalledProgram p)
    {
        if (p.UninstallString is { } us)
        {
            Match m = Guid.Match(us);
            if (m.Success)
            {
                // Codes are uppercased so that the same product compares equal however its string
                // was cased.
                return m.Value.ToUpperInvariant();
            }
        }

        if (p.QuietUninstallString is { } quiet)
        {
            Match m = Guid.Match(quiet);
            if (m.Success)
            {
                return m.Value.ToUpperInvariant();
            }
        }

        string key = p.KeyName.Trim();

        // The length of 38 is the braced GUID with nothing extra around it; without this check, a
        // key name merely containing a GUID would be accepted.
        return Guid.IsMatch(key) && key.Length == 38 ? key.ToUpperInvariant() : null;
    }

    private static UninstallInvocation Msi(string code, string raw) =>
        new("msiexec.exe", $"/x {code} /qn /norestart", true, true, raw);
}
