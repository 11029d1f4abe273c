namespace Vallevan.Core.Update;

public enum UpdateCheckStatus { UpToDate, Available, Failed }
/// <summary>
/// Unsupported means no in-place update path exists for this install.
/// </summary>
public enum InstallKind { Unsupported, WindowsInstalled, WindowsPortable, LinuxDeb }
public enum UpdateStage { Downloading, Verifying, Installing }
public enum UpdateAssetKind { WindowsSetup, LinuxDeb }
