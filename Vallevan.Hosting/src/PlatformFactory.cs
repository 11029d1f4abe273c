using Vallevan.Core.Modules.Common;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.Hosting;

/// <summary>
/// Çalışma zamanındaki işletim sistemini seçer: Linux ya da Windows arka ucu.
/// <b>Hiçbir dalın tutmadığı işletim sisteminde <see cref="IsSupported"/> <c>false</c>dir ve <c>Create</c> <see cref="PlatformNotSupportedException"/> atar.</b>
/// Her iki dal da ortak modüllere telefon modülünü ekler.</summary>
public static class PlatformFactory
{
    /// <summary>Bu yapıda <see cref="Create"/> çağrılabilir mi.</summary>
    public static bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsWindows();

    public static IPlatform Create(AppPaths paths, ISettingsProvider settings)
    {
        PlatformServices services;
        IReadOnlyList<Vallevan.Core.Modules.ICareModule> common;
        // modüller sistem bilgisine platform üzerinden ulaşır; platform henüz kurulmadığı için tembel lambda verilir
        if (OperatingSystem.IsLinux())
        {
            services = Linux.LinuxPlatform.CreateServices(paths, settings);
            IPlatform? platform = null;
            // The lambda reads platform only after construction, so modules must not call it while
            // being created or it throws a null dereference.
            common = CommonModules.Create(services, () => platform!.SystemInfo);
            // Both branches build the same module list: the common modules plus the phone module
            // with an OS-specific firewall.
            platform = new Linux.LinuxPlatform(services, [
                ..common, new Vallevan.Core.Modules.Common.PhonesModule(services, new Vallevan.Linux.PhoneLink.LinuxPhoneLinkFirewall(services))]);
            return platform;
        }

        if (OperatingSystem.IsWindows())
        {
            var services2 = Vallevan.Windows.WindowsPlatform.CreateServices(paths, settings);
            IPlatform? platform = null;
            var common2 = CommonModules.Create(services2, () => platform!.SystemInfo);
            platform = new Vallevan.Windows.WindowsPlatform(services2, [
                ..common2, new Vallevan.Core.Modules.Common.PhonesModule(services2, new Vallevan.Windows.PhoneLink.WindowsPhoneLinkFirewall(services2))]);
            return platform;
        }

        // Any system other than Linux or Windows ends here, which matches IsSupported returning
        // false.
        throw new PlatformNotSupportedException(
            "Bu işletim sistemi için Vallevan arka ucu yok (Linux ve Windows desteklenir).");
    }
}
