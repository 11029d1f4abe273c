namespace Vallevan.Windows.Parsing;

using System.Globalization;
using System.Linq;

/// <summary>Bug-check code and parameters of a kernel dump.</summary>
public sealed record KernelDumpInfo(bool Is64Bit, uint BugCheckCode, IReadOnlyList<ulong> Parameters)
{
    /// <summary>
    /// Width follows the dump's pointer size, for example 0x0000000000000001 on 64-bit and
    /// 0x00000001 on 32-bit.
    /// </summary>
    public IReadOnlyList<string> ParameterTexts => [.. Parameters.Select(p => "0x" + p.ToString(Is64Bit ? "X16" : "X8", CultureInfo.InvariantCulture))];
}
