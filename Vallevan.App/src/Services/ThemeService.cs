using Avalonia;
using Avalonia.Styling;

namespace Vallevan.App.Services;

public sealed class ThemeService : IThemeService
{
    /// <summary>Maps the localized (or short form) theme name to <see cref="ThemeVariant"/>.</summary>
    public static ThemeVariant ToVariant(string? themeName)
    {
        // Matching is exact and case-sensitive; any other spelling, including "Light" or "Dark",
        // falls through to Default, which follows the OS theme.
        return themeName switch
        {
            "Açık" or "acik" or "light" => ThemeVariant.Light,
            "Koyu" or "koyu" or "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default, // "Sistem" / "sistem" / "system" / null
        };
    }

    public void Apply(string themeName)
    {
        var app = Application.Current;
        if (app == null)
        {
            // Before the application exists there is nothing to theme, so the call is silently
            // ignored.
            return;
        }

        app.RequestedThemeVariant = ToVariant(themeName);
    }
}
