/*
 * Builds, in code, the item templates for the cookie part of the settings view, and returns each
 * as a plain object. The first is one row of the kept-domain list, the second a wrapping panel for
 * suggestions, and the third one button per suggestion. Every control binds to the current item's
 * properties. Both kinds of button reach up to the enclosing SettingsView and run a command from
 * its DataContext, passing the item itself as the parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;

namespace Vallevan.App.Views;

public partial class SettingsView : UserControl
{
    private partial class CookieTemplates
    {
        public static object BuildKeepRow(IServiceProvider serviceProvider)
        {
            // The first column takes the remaining width, so a long domain is cut with an ellipsis
            // while the browser text and the remove button keep their natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, 2, 0, 2)
            };

            var valueText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            valueText.Bind(TextBlock.TextProperty, new Binding("Domain"));
            valueText.Classes.Add("mono");
            grid.Children.Add(valueText);

            var detailText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detailText, 1);
            detailText.Bind(TextBlock.TextProperty, new Binding("BrowserText"));
            detailText.Classes.Add("small");
            detailText.Classes.Add("muted");
            grid.Children.Add(detailText);

            var removeButton = new Button();
            Grid.SetColumn(removeButton, 2);
            removeButton.Classes.Add("icon");
            // The tooltip and the accessible name come from the same TExtension key, so both show
            // the same localized text.
            ToolTip.SetTip(removeButton, new TExtension("Kaldır").ProvideValue(serviceProvider));
            AutomationProperties.SetName(removeButton, new TExtension("Kaldır").ProvideValue(serviceProvider));
            // The domain becomes the help text so that a screen reader can tell the remove buttons
            // of different rows apart.
            removeButton.Bind(AutomationProperties.HelpTextProperty, new Binding("Domain"));
            // The row's DataContext is the item, so the binding walks up to the SettingsView and
            // uses the command on that view's DataContext instead.
            removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveCommand")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SettingsView) } });
            // A path-less Binding yields the row's DataContext, so the command receives the whole
            // item and not just its domain.
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            removeButton.Content = new PathIcon
            {
                Data = Icons.Close,
                Width = 12,
                Height = 12
            };
            grid.Children.Add(removeButton);

            return grid;
        }

        public static object BuildSuggestionPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Horizontal is set at style priority, so a local value or any higher-priority setting
            // on the panel still wins.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Style);
            return panel;
        }

        public static object BuildSuggestionButton(IServiceProvider serviceProvider)
        {
            var addButton = new Button
            {
                Margin = new Thickness(0, 0, 6, 6)
            };
            // The negated binding disables the button once IsAdded becomes true, so an added
            // suggestion cannot be added again.
            addButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsAdded"));
            addButton.Bind(ToolTip.TipProperty, new Binding("CountText"));
            addButton.Bind(AutomationProperties.NameProperty, new Binding("AddName"));
            addButton.Bind(AutomationProperties.HelpTextProperty, new Binding("CountText"));
            addButton.Bind(Button.CommandProperty, new Binding("DataContext.AddCommand")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SettingsView) } });
            addButton.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            content.Children.Add(new PathIcon
            {
                Data = Icons.Plus,
                Width = 12,
                Height = 12
            });

            var labelText = new TextBlock();
            labelText.Bind(TextBlock.TextProperty, new Binding("Domain"));
            content.Children.Add(labelText);

            addButton.Content = content;
            return addButton;
        }
    }
}
