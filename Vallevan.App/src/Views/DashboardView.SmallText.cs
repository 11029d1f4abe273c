/*
 * Two shared data templates show any bound item as a wrapping text block styled with the "small"
 * class, one adding vertical spacing. Both call one helper, so each item gets a new block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace Vallevan.App.Views;

public partial class DashboardView : UserControl
{
    private static readonly FuncDataTemplate<object> SmallTextTemplate =
        new((_, _) => CreateSmallText());

    private static readonly FuncDataTemplate<object> SpacedSmallTextTemplate =
        new((_, _) =>
        {
            var textBlock = CreateSmallText();
            // Thickness order is left, top, right, bottom, so only the top and bottom get 2 units.
            textBlock.Margin = new Thickness(0, 2, 0, 2);
            return textBlock;
        });

    private static TextBlock CreateSmallText()
    {
        var textBlock = new TextBlock()
        {
            TextWrapping = TextWrapping.Wrap
        };
        // The path "." binds to the data context itself, so the item becomes the text.
        textBlock.Bind(TextBlock.TextProperty, new Binding("."));
        textBlock.Classes.Add("small");
        return textBlock;
    }
}
