using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallevan.Linux.Modules;

/// <summary>
/// One attribute's HSI status. Obsoleted and runtime-issue behaviors are
/// kept as separate flags because they mean different things.
/// </summary>
public sealed record HsiAttribute(
    string Id,
    string Name,
    int Level,
    bool Success,
    bool Obsoleted,
    IReadOnlyList<string> Flags)
{
    /// <summary>True when the attribute carries the runtime-issue flag.</summary>
    public bool RuntimeIssue => Flags.Contains("runtime-issue");
}

/// <summary>
/// Summary of HSI state. Failing sorts by level (level 0 last) then Id;
/// runtime-issue failures are included regardless of level so HSI Level 0
/// runtimes are not silent.
/// </summary>
public sealed record HsiReport(
    int Level,
    bool RuntimeIssues,
    IReadOnlyList<HsiAttribute> Attributes,
    string? Error = null)
{
    /// <summary>
    /// Obsoleted attributes never count as failing, even with the runtime-issue flag. Level 0 maps
    /// to int.MaxValue so unleveled entries sort last; ties use ordinal Id order. Example: levels
    /// 0, 2, 1 come out as 1, 2, 0. The list is rebuilt on each read.
    /// </summary>
    public IReadOnlyList<HsiAttribute> Failing
        => Attributes
            .Where(a => !a.Success && !a.Obsoleted && (a.Level >= 1 || a.RuntimeIssue))
            .OrderBy(a => a.Level == 0 ? int.MaxValue : a.Level)
            .ThenBy(a => a.Id, StringComparer.Ordinal)
            .ToList();
}
