namespace Vallevan.Windows.Rules;

// What can be done about a hijacked network setting.
public enum HijackFix
{
    /// <summary>
    /// None is the default, so an unset fix does nothing.
    /// </summary>
    None,
    RemoveHostsLine,
    ClearUserProxy,
    ResetWinHttpProxy,
    RemovePolicyValue,
    DisableProxy,
}
