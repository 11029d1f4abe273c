/*
 * Builds four status pills for the dashboard's component summary panel: GPU and CUDA, the local
 * model, browser automation and dispatcher reach. All four checks run first; each pill then gets a
 * label, a status text, a colour that differs between ready and not ready, and for three of them
 * an action. Pills are appended to the panel in a fixed order, GPU first and dispatcher last.
 * Calling the method again appends another set, since the panel is not cleared.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Vallevan.App.Resources;
using Vallevan.App.Services;
using Vallevan.App.ViewModels;
using Vallevan.Hosting;

namespace Vallevan.App.Views;

// Moved out of DashboardView.axaml.cs: this method belongs to another program (CUDA, Playwright,
// "Foundry Studio" pills); kept in the tree, left out of the build.
public partial class DashboardView : UserControl
{
    private void BuildComponentSummaryPills()
    {
        bool cudaAvailable = GpuDetectionService.IsCudaAvailable();
        bool modelCached = InferenceClient.IsModelCached(_viewModel.Model);
        bool playwrightInstalled = PlaywrightSetupHost.IsInstalled();
        bool dispatcherConnected = RuntimeStatusService.CanReachDispatcher(_viewModel.Settings.HostBaseUrl);
        var gpuInfo = GpuDetectionService.DetectBestGpu();

        // With CUDA, the detected GPU's name and memory are shown when one is found, a generic
        // active text otherwise; the click reveals the primary CUDA folder.
        var gpuPill = CreateDoctorPill(
            "GPU / CUDA",
            cudaAvailable
                ? gpuInfo is not null
                    ? $"{gpuInfo.Name} · {gpuInfo.VramDisplay}"
                    : "CUDA makine diski üzerinden aktif"
                : "CUDA bekleniyor · yerlesik backend",
            cudaAvailable ? new SolidColorBrush(Color.Parse("#BE9C7B")) : new SolidColorBrush(Color.Parse("#C95F5F")),
            () => RevealPath(CudaLibraryPathResolver.GetPrimaryCudaRoot()));
        ComponentSummaryPanel.Children.Add(gpuPill);

        // The click opens the model change dialog instead of revealing a path.
        var modelPill = CreateDoctorPill(
            "Lokal model",
            modelCached
                ? $"{_viewModel.Model} · onbellek hazır"
                : $"{_viewModel.Model} · ilk acilis planli",
            modelCached ? new SolidColorBrush(Color.Parse("#6A9D7A")) : new SolidColorBrush(Color.Parse("#C6B08D")),
            ShowChangeModelDialogAsync);
        ComponentSummaryPanel.Children.Add(modelPill);

        var browserPill = CreateDoctorPill(
            "Tarayici",
            playwrightInstalled ? "Playwright hazır" : "Playwright kurulumu bekliyor",
            playwrightInstalled ? new SolidColorBrush(Color.Parse("#6A9D7A")) : new SolidColorBrush(Color.Parse("#C6B08D")),
            () => RevealPath(PlaywrightBootstrapper.SetupScriptPath));
        ComponentSummaryPanel.Children.Add(browserPill);

        // The only pill built without a click action.
        var dispatcherPill = CreateDoctorPill(
            "Dispatcher",
            dispatcherConnected ? "Dispatcher erişimi hazır" : "Dispatcher erişimi bekliyor",
            dispatcherConnected ? new SolidColorBrush(Color.Parse("#6A9D7A")) : new SolidColorBrush(Color.Parse("#C6B08D")));
        ComponentSummaryPanel.Children.Add(dispatcherPill);
    }
}
