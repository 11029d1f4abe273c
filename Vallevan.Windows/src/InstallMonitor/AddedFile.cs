/*
 * Immutable record that pairs a file path with its size, compared by value.
 */
using System.Runtime.Versioning;

namespace Vallevan.Windows.InstallMonitor;

public sealed record AddedFile(string Path, long Size);
