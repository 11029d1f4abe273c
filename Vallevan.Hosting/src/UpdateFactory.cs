using Vallevan.Core.Platform;
using Vallevan.Core.Update;

namespace Vallevan.Hosting;

/// <summary>
/// Güncelleme arka ucunun montajı: süreç burada kendi yerini, nasıl kurulduğunu ve yazma iznini ölçer;
/// GUI, CLI ve otonom bakım aynı kararı <see cref="UpdateTarget.Detect"/> üzerinden alır.
/// Windows kurulumlarında kurulum programı, Linux sistem kurulumunda paket kurucusu kullanılır; diğerlerinde kurucu yoktur.
/// </summary>
public static class UpdateFactory
{
    /// <param name="platform">Güncellemeyi kullanan platform.</param>
    /// <param name="installedVersion">Çalışan sürüm.</param>
    /// <param name="handler">İsteğe bağlı HTTP işleyicisi.</param>
    public static Updater Create(
        IPlatform platform, string installedVersion, HttpMessageHandler? handler = null)
    {
        // The install kind is decided from the measured context, so GUI, CLI and auto care choose
        // the same installer.
        var target = UpdateTarget.Detect(MeasureContext(platform.Services.Privileged));
        // Kinds other than Windows and Linux admin-system installs get no installer; the updater
        // is still built with a null installer.
        IUpdateInstaller? installer = target.Kind switch
        {
            InstallKind.WindowsInstalled or InstallKind.WindowsPortable
                => new SetupUpdateInstaller(new ProcessSetupLauncher(),
                    () => ReadWindowsVersion(installedVersion)),
            InstallKind.LinuxDeb
                => new DebUpdateInstaller(platform.Services.Privileged),
            _ => null,
        };
        return new Updater(
            // VALLEVAN_SURUM_LISTESI points the feed at a stand-in on this machine.
            new HttpUpdateService(installedVersion, handler, Vallevan.Core.Network.LoopbackTargets.Address(
                "VALLEVAN_SURUM_LISTESI", "https://downloads.example/surumler/vallevan-surumler.json")),
            target,
            installer,
            installedVersion,
            platform.Services.Paths.UpdateDownloadDir);
    }

    /// <summary>Kurulum bağlamının ölçümü: süreç yolu, kurulum kökleri, geçici dizin, yazma izni, geliştirme yapısı olup olmadığı
    /// ve yetki yükseltmenin kullanılabilirliği.</summary>
    public static InstallContext MeasureContext(IPrivilegedRunner privileged)
    {
        var processPath = Environment.ProcessPath;
        // ProcessPath can be null, and then both the writability and development-build checks give
        // false.
        var processDir = processPath is null ? null : Path.GetDirectoryName(processPath);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // On Windows only the Windows install root is set; everywhere else only the Linux user
        // root, which falls back to the home folder when XDG_DATA_HOME is unset.
        return new InstallContext
        {
            IsWindows = OperatingSystem.IsWindows(),
            ProcessPath = processPath,
            WindowsInstallRoot = OperatingSystem.IsWindows()
                ? new Vallevan.Windows.Install.InstallPlan(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).InstallRoot
                : null,
            LinuxUserInstallRoot = OperatingSystem.IsWindows()
                ? null
                : UpdateTarget.LinuxUserRoot(userProfile, Environment.GetEnvironmentVariable("XDG_DATA_HOME")),
            TempDirectory = Path.GetTempPath(),
            DirectoryWritable = processDir is not null && IsWritable(processDir),
            // yanında aynı adlı .dll varsa geliştirme yapısıdır
            IsDevelopmentBuild = processPath is not null
                && File.Exists(Path.ChangeExtension(processPath, ".dll")),
            CanElevate = privileged.IsAvailable,
        };
    }

    /// <summary>Dizine gerçekten yazılabiliyor mu: geçici bir deneme dosyası oluşturulur ve hemen silinir.</summary>
    private static bool IsWritable(string dir)
    {
        // A GUID in the name means the probe never collides with an existing file, so CreateNew
        // fails only on real write errors.
        var probe = Path.Combine(dir, $".vallevan-yazma-denemesi-{Guid.NewGuid():N}");
        try
        {
            // DeleteOnClose removes the probe when the stream is disposed, and a buffer size of 1
            // avoids allocating a buffer.
            using var _ = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, bufferSize: 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            // If the file still exists, it is removed here; any cleanup error is ignored so it
            // cannot change the answer.
            try
            {
                if (File.Exists(probe)) File.Delete(probe);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Windows'ta kurulu sürümü okur; diğer sistemlerde <c>null</c>.</summary>
    private static string? ReadWindowsVersion(string runningVersion) =>
        !OperatingSystem.IsWindows()
            ? null
            : Vallevan.Windows.Install.SelfInstaller.ForCurrentUser(runningVersion).InstalledVersion;
}
