namespace Vallevan.Windows.Parsing;

// What kind of thing a startup command's executable is.
public enum CommandTargetKind
{
    /// <summary>
    /// Empty is the first member and therefore the default value.
    /// </summary>
    Empty,
    File,
    BareName,
    MsiExec,
    Interpreter,
    /// <summary>Hedef dosya yolu tam, kökten yazılmış — doğrulayabiliriz.</summary>
    Path,
    /// <summary>Hedef kökten yazılı değil; yolu sistem tarafından aranır.</summary>
    Host,
    Unrecognized,
    Uri,
    Unquoted,
    ShellCommand,
}
