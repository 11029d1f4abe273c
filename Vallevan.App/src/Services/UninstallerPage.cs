using Vallevan.App.ViewModels;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Windows.Scanning;

namespace Vallevan.App.Services;

/// Program kaldırma modülünün sayfaya özgü davranışı: kurulum izleme aracı ve toplu kaldırmadan
/// sonra kalıntıların tek pencerede açılması.
public static class UninstallerPage
{
    /// Programlardan kaldırma modülü "uninstall" kimliğinden tanınır: sayfaya kaldırma yardımcısının
    /// açıklaması, kurulum izleme aracı ve kaldırma akışı bitince kalıntı taraması eklenir.
    public static void Configure(ModuleViewModel page, Avalonia.Controls.Window owner, IDialogService dialogs)
    {
        // The id is compared case-insensitively, and on unsupported platforms the page is left
        // exactly as it is.
        if (!string.Equals(page.Module.Id, "uninstall", StringComparison.OrdinalIgnoreCase)
            || !RemovalFlow.IsSupported) return;

        page.PageHint = L.T("Kolay kaldırma: bir programın kısayolunu, exe'sini ya da klasörünü Vallevan'ın penceresine sürükleyip bırakın; kaldırma sihirbazı açılır.");
        if (RemovalFlow.InstallMonitorSupported)
            page.Tools.Add(new PageToolViewModel(L.T("Kurulumu izle…"),
                L.T("Bir kurulum dosyasını Vallevan'ın gözetiminde çalıştırır; kurulumun eklediği her şey kaydedilir ve program kaldırılırken o da silinir."), async () =>
            {
                var installer = await dialogs.PickOpenFileAsync(L.T("İzlenecek kurulum dosyası"), L.T("Kurulum dosyası"), "exe");
                // An empty or cancelled pick does nothing; a false return is only reported when a
                // file was actually chosen.
                if (!string.IsNullOrWhiteSpace(installer) && !RemovalFlow.OpenInstallMonitor(installer!, owner))
                    page.ShowNotice(L.T("Kurulum izleme yalnızca Windows'ta çalışır."), error: true);
            }));
        // Toplu kaldırmadan sonra arta kalanların tamamı tek bir kaldırma penceresinde sunulur.
        page.AfterFix = result =>
        {
            // Only successful outcomes whose payload is an InstalledProgram count, so failed or
            // unrelated fixes never open the leftovers window.
            var removed = UninstalledPrograms(result);
            if (removed.Count > 0 && !RemovalFlow.OpenBatchLeftovers(removed, owner))
                page.ShowNotice(L.T("Kalıntı taraması açılamadı."), error: true);
            // The window is opened without waiting for it to close, so the fix flow finishes
            // straight away.
            return Task.CompletedTask;
        };
    }

    /// Bir düzelticinin işlediklerinden Programlardan kaldırma akışının payload'ı olanlar.
    public static IReadOnlyList<InstalledProgram> UninstalledPrograms(FixResult result)
        => [.. result.Outcomes.Where(o => o.Success).Select(o => o.Finding.Payload).OfType<InstalledProgram>()];
}
