using Vallevan.Core.Journal;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.Tests.Core;

/// <summary>A throwaway home and config under the temp folder, with a platform made of the given modules.</summary>
internal sealed class CoreTestPlatform : IPlatform, IDisposable
{
    public CoreTestPlatform(Func<PlatformServices, IReadOnlyList<ICareModule>> modules, VallevanSettings? settings = null)
    {
        Root = Directory.CreateTempSubdirectory("vallevan-core-").FullName;
        Home = Directory.CreateDirectory(Path.Combine(Root, "home")).FullName;
        Paths = new AppPaths(Home, Path.Combine(Root, "config"));
        Trash = new FolderTrash(Path.Combine(Root, "trash"));
        Services = new PlatformServices
        {
            Paths = Paths, Settings = new InMemorySettings(settings), Commands = new CommandRunner(),
            Trash = new RecordingTrashService(Trash), Privileged = null!,
        };
        Modules = modules(Services);
    }

    public string Root { get; }
    public string Home { get; }
    public AppPaths Paths { get; }
    public FolderTrash Trash { get; }
    public string Name => "test";
    public IReadOnlyList<ICareModule> Modules { get; }
    public ISystemInfoProvider SystemInfo => null!;
    public IPerformanceSampler Performance => null!;
    public IMaintenanceScheduler Scheduler => null!;
    public PlatformServices Services { get; }

    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

/// <summary>Stand-in trash: moves items into one folder and puts them back on restore.</summary>
internal sealed class FolderTrash(string dir) : ITrashService, IRestorableTrash
{
    private readonly Dictionary<string, string> _moved = new();
    public bool IsAvailable => true;

    public Task<bool> TryMoveToTrashAsync(string path, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        var target = Path.Combine(dir, Guid.NewGuid().ToString("N"));
        File.Move(path, target);
        _moved[Path.GetFullPath(path)] = target;
        return Task.FromResult(true);
    }

    public TrashedItem Locate(string originalPath, DateTimeOffset movedAt) => new(originalPath, movedAt, _moved[originalPath]);

    public UndoResult Restore(TrashedItem item)
    {
        File.Move(item.TrashInfoPath!, item.OriginalPath);
        return UndoResult.Ok(item.OriginalPath);
    }
}
