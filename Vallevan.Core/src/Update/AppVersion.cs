using System.Reflection;

namespace Vallevan.Core.Update;

/// <summary>The running program's version and how version texts are normalised and compared.</summary>
public static class AppVersion
{
    /// <summary>The assembly's informational version (else its version), normalised.</summary>
    public static string Of(Assembly assembly) =>
        Normalize(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                  ?? assembly.GetName().Version?.ToString(3));

    /// <summary>
    /// Drops a leading "v" and build metadata after "+"; a parseable version is written as
    /// major.minor.patch, an empty one as 0.0.0, anything else is returned trimmed.
    /// </summary>
    public static string Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return ReleaseVersion.Zero.ToString();
        string text = version.Trim();
        int plus = text.IndexOf('+');
        if (plus >= 0) text = text[..plus];
        text = text.TrimStart('v', 'V');
        return ReleaseVersion.Parse(text)?.ToString() ?? text;
    }

    /// <summary>Positive when a is newer, 0 when equal, negative when older; unreadable counts as 0.0.0.</summary>
    public static int Compare(string a, string b) =>
        (ReleaseVersion.Parse(Normalize(a)) ?? ReleaseVersion.Zero).CompareTo(ReleaseVersion.Parse(Normalize(b)) ?? ReleaseVersion.Zero);
}
