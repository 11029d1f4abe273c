namespace Vallevan.Windows.Scanning;

// An entry is one of two things: a shell extension is a GUID that something
// has to implement as a COM object, and a static verb is text in the registry.
public enum ContextMenuEntryKind
{
    /// <summary>
    /// ShellExtension is the default value.
    /// </summary>
    ShellExtension,
    StaticVerb,
}
