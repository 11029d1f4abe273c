using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Where our file- and path-based checks ask their questions. Production reads the disk and the
/// environment; the tests plant exactly the files a scenario needs and nothing else — so "Node.js
/// is installed", "30 available updates" or "Outlook has no data file" each have ONE checked
/// rulebook instead of one ad-hoc probe per surface.
/// </summary>
public sealed record FileProbe(
    Func<string, bool> FileExists,
    Func<string, bool> DirectoryExists,
    Func<string, string> ExpandEnvironment,
    Func<string, string> FindInPath)
{
    /// <summary>
    /// Production wiring: each delegate goes straight to the disk, the process environment or the
    /// PATH search, so only Fake differs in behaviour.
    /// </summary>
    public static FileProbe Real() => new(
        File.Exists,
        Directory.Exists,
        Environment.ExpandEnvironmentVariables,
        Vallevan.Core.Platform.CommandRunner.FindInPath);

    /// <summary>Is there anything — file or folder — at this path right now?</summary>
    public bool PathExists(string path) => FileExists(path) || DirectoryExists(path);

    /// <summary>Expand %VARS%, tolerating strings that cannot be expanded (quotes, slashes).</summary>
    public string Expand(string s)
    {
        // ExpandEnvironment can throw ArgumentException, so a check must not fail just because the
        // text it probes is malformed.
        try
        {
            return ExpandEnvironment(s);
        }
        catch (ArgumentException)
        {
            // On failure the input comes back unchanged, so callers still get a string to test
            // instead of an exception.
            return s;
        }
    }

    /// <summary>
    /// A probe that pretends a given world: the named files/folders exist, and <paramref name="environment"/>
    /// rewrites %VARS% in declaration order (so "A;%ProgramFiles%\B;%ProgramFiles%\B\C" expands naturally).
    /// </summary>
    public static FileProbe Fake(
        IEnumerable<string>? files = null,
        IEnumerable<string>? directories = null,
        IReadOnlyDictionary<string, string>? environment = null,
        IEnumerable<string>? onPath = null)
    {
        var f = new HashSet<string>(files ?? [], StringComparer.OrdinalIgnoreCase);
        var d = new HashSet<string>(directories ?? [], StringComparer.OrdinalIgnoreCase);
        // Keyed by bare file name, so FindInPath("node") or "node.exe" answers with the full
        // planted path; two planted paths with the same file name make ToDictionary throw.
        var path = (onPath ?? []).ToDictionary(WinPath.FileName, x => x, StringComparer.OrdinalIgnoreCase);
        return new FileProbe(
            x => f.Contains(x.TrimEnd('\\')),
            x => d.Contains(x.TrimEnd('\\')),
            s =>
            {
                if (environment is null)
                    return s;
                // Each variable rewrites the result of the previous one, so a later value may use
                // an earlier %VAR%; an unknown %VAR% stays literal.
                foreach (var (name, value) in environment)
                    s = s.Replace($"%{name}%", value, StringComparison.OrdinalIgnoreCase);
                return s;
            },
            name => path.TryGetValue(name, out var hit) ? hit : path.TryGetValue(name + ".exe", out var exe) ? exe : null!);
    }
}
