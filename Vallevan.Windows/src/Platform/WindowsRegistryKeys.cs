/*
 * Registry key paths kept as constants, each relative to a hive that callers pass separately as a
 * RegistryRoot to IRegistry. Many are built from CurrentVersion or CurrentVersion32 by
 * compile-time concatenation, so a change to a base path moves every path composed from it.
 */
namespace Vallevan.Windows.Platform;

// Well-known registry path strings.
public static class WindowsRegistryKeys
{
    public const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion";

    /// <summary>
    /// WOW6432Node is where 64-bit Windows keeps the registry view that 32-bit programs see.
    /// </summary>
    public const string CurrentVersion32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion";

    // Windows image level details.
    public const string WindowsNtCurrentVersion = @"Software\Microsoft\Windows NT\CurrentVersion";
    /// <summary>
    /// The Run and RunOnce keys exist in both the native and the 32-bit view, so each gets its own
    /// constant.
    /// </summary>
    public const string Run = CurrentVersion + @"\Run";
    public const string RunOnce = CurrentVersion + @"\RunOnce";
    public const string Run32 = CurrentVersion32 + @"\Run";
    public const string RunOnce32 = CurrentVersion32 + @"\RunOnce";

    // Where Task Manager keeps the user's say on the startup items: one value per entry.
    public const string StartupApprovedRun =
        CurrentVersion + @"\Explorer\StartupApproved\Run";

    /// <summary>
    /// Built from CurrentVersion, not CurrentVersion32, so it sits in the same Explorer key as
    /// StartupApprovedRun.
    /// </summary>
    public const string StartupApprovedRun32 =
        CurrentVersion + @"\Explorer\StartupApproved\Run32";

    public const string StartupApprovedFolder =
        CurrentVersion + @"\Explorer\StartupApproved\StartupFolder";

    public const string Uninstall = CurrentVersion + @"\Uninstall";
    public const string Uninstall32 = CurrentVersion32 + @"\Uninstall";
    public const string AppPaths = CurrentVersion + @"\App Paths";
    public const string AppPaths32 = CurrentVersion32 + @"\App Paths";
    public const string SharedDlls = CurrentVersion + @"\SharedDLLs";
    public const string SharedDlls32 = CurrentVersion32 + @"\SharedDLLs";
    public const string MuiCache = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
    /// <summary>
    /// Spelled out in full, though it is the same path as WindowsNtCurrentVersion plus Fonts.
    /// </summary>
    public const string Fonts = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";
    public const string Explorer = CurrentVersion + @"\Explorer";
    public const string RunMru = CurrentVersion + @"\Explorer\RunMRU";
    public const string TypedPaths = CurrentVersion + @"\Explorer\TypedPaths";
    public const string WordWheelQuery = CurrentVersion + @"\Explorer\WordWheelQuery";
    public const string RecentDocs = CurrentVersion + @"\Explorer\RecentDocs";
    /// <summary>
    /// Likewise the same as WindowsNtCurrentVersion plus Winlogon.
    /// </summary>
    public const string Winlogon = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
    public const string PoliciesSystem = CurrentVersion + @"\Policies\System";
    /// <summary>
    /// The SYSTEM and HARDWARE paths from here on exist only under the machine hive, so they only
    /// make sense with RegistryRoot.LocalMachine.
    /// </summary>
    public const string TerminalServer = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
    public const string LanmanServerParameters = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
    public const string Services = @"SYSTEM\CurrentControlSet\Services";
    public const string SecureBootState = @"SYSTEM\CurrentControlSet\Control\SecureBoot\State";
    public const string SecureBootServicing = @"SYSTEM\CurrentControlSet\Control\SecureBoot\Servicing";
    public const string Control = @"SYSTEM\CurrentControlSet\Control";
    /// <summary>
    /// Composed from Control, so a change to Control also moves this key and the three after it.
    /// </summary>
    public const string MemoryIntegrity = Control + @"\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    public const string Lsa = Control + @"\Lsa";
    public const string CodeIntegrityConfig = Control + @"\CI\Config";
    public const string CodeIntegrityPolicy = Control + @"\CI\Policy";
    public const string WindowsUpdateInstallResults = CurrentVersion + @"\WindowsUpdate\Auto Update\Results\Install";
    public const string WindowsUpdateRebootRequired = CurrentVersion + @"\WindowsUpdate\Auto Update\RebootRequired";
    public const string CbsRebootPending = CurrentVersion + @"\Component Based Servicing\RebootPending";
    /// <summary>
    /// Subkey 0 is the first processor.
    /// </summary>
    public const string CentralProcessor0 = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    public const string UserShellFolders = CurrentVersion + @"\Explorer\User Shell Folders";
    public const string ShellFolders = CurrentVersion + @"\Explorer\Shell Folders";
    public const string SessionManagerPower = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
    public const string StorageSensePolicy = CurrentVersion + @"\StorageSense\Parameters\StoragePolicy";
    public const string Office16 = @"Software\Microsoft\Office\16.0";
    public const string SteamUser = @"Software\Valve\Steam";

    // Software Keys where user or machine application settings lives
    public const string Software = @"Software";
    public const string Software32 = @"Software\WOW6432Node";
    public const string Classes = @"Software\Classes";
    /// <summary>
    /// The 32-bit view of Classes sits under Software\Classes rather than under Software32.
    /// </summary>
    public const string Classes32 = @"Software\Classes\WOW6432Node";
    public const string ShellExtensionsBlocked = CurrentVersion + @"\Shell Extensions\Blocked";
    public const string ShellExtensionsApproved = CurrentVersion + @"\Shell Extensions\Approved";
    /// <summary>
    /// The upper-case SOFTWARE makes no difference, since registry key names are matched without
    /// regard to case.
    /// </summary>
    public const string WindowsSearch = @"SOFTWARE\Microsoft\Windows Search";
}
