using System;
using System.IO;
using System.Linq;

namespace Vallevan.Linux.Native;

/// <summary>
/// A process as seen through /proc, with enough detail to judge whether it deserves attention.
/// </summary>
/// <param name="RssBytes">Resident set size — memory actually held in RAM.</param>
/// <param name="CpuTicks">utime+stime, in clock ticks. Absolute, not a rate.</param>
/// <param name="Exe">Resolved executable path, or null when the process has vanished or belongs to a
/// user we cannot read.</param>
public sealed record ProcessInfo(int Pid, string Name, string CommandLine, int Uid, long RssBytes, long CpuTicks, string? Exe)
{
    /// <summary>
    /// Name to show the user. Prefers the executable path, then the real command line, and only
    /// falls back to the truncated <see cref="Name"/> when neither is available.
    /// </summary>
    public string DisplayName => Exe is not null
        ? Path.GetFileName(Exe)
        : CommandLine.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() is { Length: > 0 } first
            ? Path.GetFileName(first)
            : Name;
}
