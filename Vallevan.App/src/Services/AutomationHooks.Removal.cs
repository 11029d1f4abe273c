using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Services;

/// <summary>Automation flags for the removal wizard started from the command line (screenshot, auto-close).</summary>
public static partial class AutomationHooks
{
    public static void AttachRemovalWizard(Window window, RemovalWizardViewModel viewModel, IClassicDesktopStyleApplicationLifetime desktop,
        EnvFlags env)
    {
        if (!env.IsAutomation) return;
        window.Opened += async (_, _) => await FinishAsync(window, desktop, env);
    }
}
