namespace Vallevan.Windows.Platform;

// The kind of data a registry value is written as.
public enum RegistryValueType
{
    /// <summary>
    /// ExpandString and String are kept apart because a rewrite must keep environment variables
    /// unexpanded where they were.
    /// </summary>
    String,
    ExpandString,
    DWord,
    QWord,
    Binary,
    MultiString,
}
