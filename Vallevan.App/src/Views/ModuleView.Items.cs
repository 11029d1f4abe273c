/*
 * Gives the module page's list templates: each item is shown as one wrapping small line of its own
 * text.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Vallevan.App.Views;

/// <summary>The one-line templates of the module page's fix-error and warning lists.</summary>
public partial class ModuleView
{
    /// <summary>
    /// Fix errors use the danger tone, skipped items the muted tone; the rest is shared.
    /// </summary>
    private static Control BuildResultDetailItem() => SmallLine("danger");

    private static Control BuildSkippedItem() => SmallLine("muted");

    private static TextBlock SmallLine(string tone)
    {
        var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Classes = { "small", tone } };
        // The empty path binds the item itself, so each list item is expected to be its own
        // display text.
        line.Bind(TextBlock.TextProperty, new Binding("."));
        return line;
    }
}
