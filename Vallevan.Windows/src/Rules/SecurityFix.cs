/*
 * Security fixes that can be offered, one setting each; None, as the first member, is the zero
 * default value.
 */
namespace Vallevan.Windows.Rules;

public enum SecurityFix
{
    None,
    FirewallOn,
    UacOn,
    SmartScreenWarn,
    Smb1Off,
    WindowsUpdateManual,
    AutoLogonOff,
    RemoveStoredPassword,
    UpdateDefenderSignatures,
    PuaOn,
    ControlledFolderAccessOn,
    MemoryIntegrityOn,
    LsaProtectionOn,
    DriverBlocklistOn,
    AddRecoveryPassword,
}
