/*
 * Builds a new view for each view model during Avalonia data templating: Match accepts any
 * ViewModelBase, and Build picks the view by the parameter's runtime type or falls back to a text
 * block naming that type.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Vallevan.App.ViewModels;
using Vallevan.App.Views;
using Vallevan.Core.Localization;

namespace Vallevan.App;

/// <summary>
/// ViewModel'den View'ı çözen konumlayıcı; bilinmeyen tür için
/// uyarı metni gösterir.
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        // Arms are tried in order, so a derived view model listed after its base type would get
        // the base's view.
        Control? view = param switch
        {
            DashboardViewModel => new DashboardView(),
            ModuleViewModel => new ModuleView(),
            DiskMapViewModel => new DiskMapView(),
            SettingsViewModel => new SettingsView(),
            DnsViewModel => new DnsView(),
            SystemInfoViewModel => new SystemInfoView(),
            CrashHistoryViewModel => new CrashHistoryView(),
            ChangesViewModel => new ChangesView(),
            ProgramMigrationViewModel => new ProgramMigrationView(),
            PasswordCheckViewModel => new PasswordCheckView(),
            ExplanationViewModel => new ExplanationView(),
            PhonesViewModel => new PhonesView(),
            GameModeViewModel => new GameModeView(),
            DownloadsViewModel => new DownloadsView(),
            FileShredderViewModel => new FileShredderView(),
            _ => null
        };
        // A null parameter returns null with no message.
        if (view is null && param is not null)
        {
            var message = new LocalizedFormat(20, 1);
            message.AppendLiteral("Görünüm bulunamadı: ");
            message.AppendFormatted(param.GetType().Name);
            return new TextBlock { Text = L.T(ref message) };
        }

        return view;
    }

    /// <summary>
    /// Any ViewModelBase subtype missing from Build still matches here and gets the warning text.
    /// </summary>
    public bool Match(object? data)
        => data is ViewModelBase;
}
