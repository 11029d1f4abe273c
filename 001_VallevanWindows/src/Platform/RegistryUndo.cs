namespace Vallevan.Windows.Platform;

/// <summary>
/// Registry values as they were before a change, stored in the journal. A value whose
/// <see cref="RegistryCapturedValue.Type"/> is null did not exist and is deleted on undo.
/// </summary>
public sealed record RegistryUndo(IReadOnlyList<RegistryCapturedValue> Values);

