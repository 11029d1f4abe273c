namespace Vallevan.Windows.Rules;

/// <summary>What was read about the runtimes; the empty probe (nothing read) reports nothing missing.</summary>
public sealed record RuntimeProbe(VcRuntimeState VcX64, VcRuntimeState VcX86, IReadOnlyList<string> MissingDirectXFiles)
{
    public RuntimeProbe() : this(new VcRuntimeState(true, null), new VcRuntimeState(true, null), []) { }
}
