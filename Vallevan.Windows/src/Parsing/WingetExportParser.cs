using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Migration;

namespace Vallevan.Windows.Parsing;

/// <summary>Reads winget export documents and winget console output into the migration inventory.</summary>
public static partial class WingetExportParser
{
    /// <summary>Reads the packages of a winget export document.</summary>
    /// <param name="json">Raw winget export output.</param>
    /// <returns>The package inventory; empty when the document is not an export.</returns>
    public static IReadOnlyList<ProgramEntry> Parse(string json)
    {
        var entries = new List<ProgramEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Trailing commas and comments are tolerated so that hand-edited exports still load;
        // malformed JSON still throws.
        using var document = JsonDocument.Parse(json,
            new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

        // A document without a Sources array yields an empty inventory rather than an error.
        if (!TryGet(document.RootElement, "Sources", out var sources) || sources.ValueKind != JsonValueKind.Array)
            return entries;

        foreach (var source in sources.EnumerateArray())
        {
            string? sourceName = null;
            if (TryGet(source, "SourceDetails", out var details) &&
                TryGet(details, "Name", out var name) && name.ValueKind == JsonValueKind.String)
            {
                sourceName = name.GetString();
            }

            if (!TryGet(source, "Packages", out var packages) || packages.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var package in packages.EnumerateArray())
            {
                if (!TryGet(package, "PackageIdentifier", out var id) || id.ValueKind != JsonValueKind.String)
                    continue;

                // The id is trimmed before validation and de-duplication, so " Foo.Bar" and
                // "Foo.Bar" count as the same package.
                var identifier = id.GetString()!.Trim();

                // winget copies the package manifest's version verbatim; a hand-edited or garbage value in
                // the external export must not reach the install command line.
                string? version = null;
                if (TryGet(package, "Version", out var versionNode) && versionNode.ValueKind == JsonValueKind.String)
                    version = versionNode.GetString()?.Trim() is { } raw && PackageNames.IsValidVersion(raw) ? raw : null;

                var entry = new ProgramEntry
                {
                    Source = "winget",
                    Id = identifier,
                    Version = version,
                    Origin = PackageNames.IsValidWingetSource(sourceName) ? sourceName : null,
                };

                // Validation runs before Add, so an invalid entry never claims its id and a later
                // valid duplicate can still be taken.
                if (!PackageNames.IsValid(entry) || !seen.Add(identifier))
                    continue;

                entries.Add(entry);
            }
        }

        return entries;
    }

    /// <summary>Case-insensitive property lookup.</summary>
    /// <param name="element">Object to look into.</param>
    /// <param name="name">Property name (case-insensitive).</param>
    /// <param name="value">Resolved value when found and the element is an object.</param>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;

        if (element.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var property in element.EnumerateObject())
        {
            // winget export property names are matched in any letter case, so "packages" and
            // "Packages" both resolve; the first match wins.
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        return false;
    }

    // winget reports a package that no source can serve with the reason followed by ": <name>"; only
    // the captured name is kept, not any more of the diagnostic line.
    [GeneratedRegex(@"(not available from any source|hiçbir kaynaktan|hiçbir kaynakta|kaynaktan kullanılamıyor|kaynakta bulunamadı)[^:]*:\s*(?<name>.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnavailableRegex();

    /// <summary>winget rewrites its own console lines with carriage returns, so only the final state
    /// of every line is inspected.</summary>
    /// <param name="consoleOutput">Raw stdout+stderr, winget's own formatting included.</param>
    /// <returns>Unavailable package names, in first-seen order.</returns>
    public static IReadOnlyList<string> ParseUnavailable(string? consoleOutput)
    {
        var unavailable = new List<string>();

        if (string.IsNullOrEmpty(consoleOutput))
            return unavailable;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rawLine in consoleOutput.Split('\n'))
        {
            // Removes a Windows line ending left by splitting on '\n'; any carriage return still
            // inside the line is a console rewrite.
            var line = rawLine.TrimEnd('\r');

            // A carriage return rewinds the console line; only what comes after the last one is what
            // winget left on screen.
            var cr = line.LastIndexOf('\r');
            if (cr >= 0)
                line = line[(cr + 1)..];

            var match = UnavailableRegex().Match(line);
            if (!match.Success)
                continue;

            var name = match.Groups["name"].Value.Trim();
            // De-duplication ignores letter case, and the first spelling seen is the one reported.
            if (name.Length > 0 && seen.Add(name))
                unavailable.Add(name);
        }

        return unavailable;
    }
}
