using System;
using System.Collections.Generic;

namespace Vallevan.Core.Diagnostics;

/// <summary>Bir mavi ekran kaydi — bugcheck kodu + anlami + tavsiye.</summary>
public sealed record BlueScreenRecord(
    DateTimeOffset At,
    uint? Code,
    string CodeText,
    string CodeName,
    string Meaning,
    string Advice,
    string Component,
    IReadOnlyList<string> Parameters,
    string DumpPath,
    string Source);
