namespace Vallevan.Windows.Platform;

/// <summary>
/// Registry values as they were before a change, stored in the journal. A value whose
/// <see cref="RegistryCapturedValue.Type"/> is null did not exist and is deleted on undo.
/// </summary>
public sealed record RegistryUndo(IReadOnlyList<RegistryCapturedValue> Values);

/// <summary>
/// One captured value; <paramref name="Data"/> is text for every kind so it survives the journal's JSON:
/// numbers in invariant form, binary as base64, multi-strings joined with '\0'.
/// </summary>
public sealed record RegistryCapturedValue(RegistryRoot Root, string Key, string Name, RegistryValueType? Type, string? Data);
