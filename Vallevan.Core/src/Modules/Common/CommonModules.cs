/*
 * Assembles the shared module list in a fixed order, with each module built from the same platform
 * services.
 */
using Vallevan.Core.Platform;

namespace Vallevan.Core.Modules.Common;

/// <summary>Cross-platform modules shared by every distribution.</summary>
public static class CommonModules
{
    /// <summary>
    /// Each call builds a new list, and only disk analysis also receives the system-info factory.
    /// </summary>
    public static IReadOnlyList<ICareModule> Create(PlatformServices services, Func<ISystemInfoProvider> systemInfo) =>
    [
        new DownloadsModule(services),
        new LargeFilesModule(services),
        new DuplicatesModule(services),
        new EmptyFoldersModule(services),
        new DiskAnalysisModule(services, systemInfo),
        new PasswordCheckModule()
    ];
}
