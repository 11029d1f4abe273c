namespace Vallevan.Core.Update;

/// <summary>
/// Everything <see cref="UpdateTarget.Detect"/> needs about where and how the current process runs.
/// Pure data, so detection is a function that can be tested on any host without shelling out or
/// touching the filesystem.
/// </summary>
public sealed record InstallContext
{
    /// <summary>Whether the running executable is Windows (<c>vallevan.exe</c>) or Linux (<c>vallevan</c>).</summary>
    public required bool IsWindows { get; init; }

    /// <summary>Full path of the running executable, or null when it could not be determined.</summary>
    public required string? ProcessPath { get; init; }

    /// <summary>The per-user Windows install root; null off Windows.</summary>
    public string? WindowsInstallRoot { get; init; }

    /// <summary>The Linux per-user install root (<c>$XDG_DATA_HOME/vallevan</c>); null off Linux.</summary>
    public string? LinuxUserInstallRoot { get; init; }

    /// <summary>The user's temp directory; a portable run from a temp payload folder is refused.</summary>
    public string? TempDirectory { get; init; }

    /// <summary>Whether the install directory accepts writes by this user.</summary>
    public bool DirectoryWritable { get; init; }

    /// <summary>Whether the process runs from a development build output; such a copy is never updated.</summary>
    public bool IsDevelopmentBuild { get; init; }

    /// <summary>Whether <c>pkexec</c> is available, so a system-wide (deb) install can be updated.</summary>
    public bool CanElevate { get; init; }
}

/// <summary>How the running copy of Vallevan can be updated.</summary>
public enum InstallKind
{
    /// <summary>This copy cannot update itself; <see cref="UpdateTarget.Reason"/> says why.</summary>
    Unsupported,

    /// <summary>The Windows setup wizard installed it; update by running the new setup.</summary>
    WindowsInstalled,

    /// <summary>A portable copy; the update installs Vallevan into the per-user install root.</summary>
    WindowsPortable,

    /// <summary>The <c>.deb</c>, installed system-wide in <c>/usr/lib/vallevan</c>;
    /// update by elevating (<c>pkexec</c>).</summary>
    LinuxDeb,
}

/// <summary>Which download a <see cref="InstallKind"/> updates from.</summary>
public enum UpdateAssetKind
{
    /// <summary>The Windows setup program.</summary>
    WindowsSetup,

    /// <summary>The Linux portable archive.</summary>
    LinuxPortable,

    /// <summary>The Linux <c>.deb</c> package.</summary>
    LinuxDeb,
}
