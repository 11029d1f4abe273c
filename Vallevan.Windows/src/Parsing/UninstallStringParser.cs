using System.Text.RegularExpressions;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// How a program can be uninstalled, split into the file to run and its arguments.
/// <para>
/// Decorated strings — quotes, <c>%SystemRoot%</c>, trailing switches — are resolved before this record is built. Whether the files still exist is not checked here.
/// </para>
/// </summary>
public sealed record UninstallCommand(
    string File, string Arguments, bool IsMsi, string? ProductCode, string Raw)
{
    /// <summary>
    /// Arguments for an msiexec removal of <see cref="ProductCode"/>, built fresh rather than copied from the recorded command; null when no product code was found.
    /// </summary>
    public string? MsiUninstallArguments => ProductCode is { } code ? "/x " + code : null;
}

/// <summary>
/// Turns a raw <c>UninstallString</c> into an <see cref="UninstallCommand"/>. Strings that resolve to neither a launchable file nor msiexec yield null.
/// </summary>
public static class UninstallStringParser
{
    private static readonly Regex Guid = new(
        @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}",
        RegexOptions.Compiled);

    public static UninstallCommand? Parse(
        string? raw,
        Func<string, string>? expandEnvironment = null,
        Func<string, bool>? fileExists = null)
    {
        // Null, empty or whitespace-only input yields null before any resolving is attempted.
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var target = RegistryPathResolver.Resolve(raw, expandEnvironment, fileExists);
        // A recognized kind with a null path is still rejected, so callers never get a command
        // without a file.
        if (target.Kind == CommandTargetKind.Unrecognized || target.Path is null) return null;

        if (target.Kind == CommandTargetKind.MsiExec)
        {
            // Only the first braced GUID in the arguments becomes the product code; later ones are
            // ignored.
            var match = Guid.Match(target.Arguments);
            return new UninstallCommand(
                "msiexec.exe", target.Arguments, IsMsi: true,
                match.Success ? match.Value.ToUpperInvariant() : null,
                raw);
        }

        var (file, arguments) = target.Launchable;
        return new UninstallCommand(file, arguments, IsMsi: false, ProductCode: null, raw);
    }

    /// <summary>True when the arguments carry one of the common silent or quiet switches.</summary>
    public static bool LooksSilent(string arguments) =>
        arguments.Contains("/S", StringComparison.Ordinal)
        || arguments.Contains("/silent", StringComparison.OrdinalIgnoreCase)
        || arguments.Contains("/verysilent", StringComparison.OrdinalIgnoreCase)
        || arguments.Contains("/quiet", StringComparison.OrdinalIgnoreCase)
        || arguments.Contains("/qn", StringComparison.OrdinalIgnoreCase)
        || arguments.Contains("--silent", StringComparison.OrdinalIgnoreCase);
}
