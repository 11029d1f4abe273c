using System;

namespace Vallevan.App.Localization;

/// <summary>
/// XAML markup extension: <c>Content="{loc:T StrKeyLobbyServers}"</c>.
/// Resolves at use time via the active language.
/// </summary>
public sealed class TExtension
{
    public string Text { get; set; } = "";

    public TExtension() { }
    /// <summary>
    /// Lets XAML pass the key positionally, as in {loc:T Key}, without writing Text=.
    /// </summary>
    public TExtension(string text) { Text = text; }

    /// <summary>
    /// Returns a plain string, so the value is fixed once the layout is loaded.
    /// </summary>
    public string ProvideValue(IServiceProvider serviceProvider)
        => Vallevan.Core.Localization.L.T(Text);
}
