/*
 * Declares one operation that applies a theme chosen by its name.
 */
using Avalonia;
using Avalonia.Styling;

namespace Vallevan.App.Services;

public interface IThemeService
{
    void Apply(string themeName);
}
