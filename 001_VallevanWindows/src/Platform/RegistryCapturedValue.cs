namespace Vallevan.Windows.Platform;

/// <summary>
/// One captured value; <paramref name="Data"/> is text for every kind so it survives the journal's JSON:
/// numbers in invariant form, binary as base64, multi-strings joined with '\0'.
/// </summary>
public sealed record RegistryCapturedValue(RegistryRoot Root, string Key, string Name, RegistryValueType? Type, string? Data);
