namespace Vallevan.Windows.Rules;

/// <summary>
/// Registry values as they were before a change, stored in the journal. A value that did not
/// exist (<see cref="RegistrySnapshot.Existed"/> false) is deleted on undo.
/// </summary>
public sealed record RegistryUndo(IReadOnlyList<RegistrySnapshot> Values);
