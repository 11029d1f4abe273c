using System;

namespace Vallevan.Core.Diagnostics;

/// <summary>Minidump dizinindeki bir .dmp dosyasi.</summary>
public sealed record DumpFileRecord(
    string Path,
    DateTimeOffset WrittenAt,
    long SizeBytes,
    string? CodeText,
    string? CodeName,
    bool Recent);
