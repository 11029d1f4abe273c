/*
 * Builds the template for one paired phone's card in code, binding every part by property name to
 * the phone row's data context. A header grid holds the names, a score chip and an unpair button;
 * below come the snapshot lines, the findings list and a collapsible history. Parts that depend on
 * data hide through visibility bindings, so a phone with no snapshot shows only its header and
 * whatever the findings and history flags allow. The Text helper builds each bound line with its
 * style classes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

/// <summary>One paired phone's card: name, score band, last health summary, findings, history and unpair.</summary>
public partial class PhonesView
{
    private static Control BuildPhoneCard()
    {
        var card = new Border { Classes = { "card" } };
        var stack = new StackPanel { Spacing = 6 };
        card.Child = stack;

        // Names take the remaining width; the score chip and unpair button size to their content.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10 };
        var names = new StackPanel();
        names.Children.Add(Text("Name", "h3"));
        names.Children.Add(Text("PairedText", "small", "muted"));
        header.Children.Add(names);
        var score = new Border { Classes = { "chip" }, VerticalAlignment = VerticalAlignment.Top, Child = Text("Score", "h3") };
        // The chip is styled as success or warning by the row's flags, and is hidden until a
        // snapshot exists.
        score.BindClass("success", new Binding("IsGood"), null);
        score.BindClass("warning", new Binding("IsAttention"), null);
        score.Bind(AutomationProperties.NameProperty, new Binding("ScoreName"));
        score.Bind(IsVisibleProperty, new Binding("HasSnapshot"));
        Grid.SetColumn(score, 1);
        header.Children.Add(score);
        var remove = new Button { Classes = { "compact" }, Content = T("Eşlemeyi kaldır"), VerticalAlignment = VerticalAlignment.Top };
        // The command lives on the page's view model, so it is found through the ancestor
        // PhonesView's DataContext rather than the card's own.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemovePhoneCommand")
            { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PhonesView) } });
        // An empty binding passes the card's own row, telling the page which phone to unpair.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        remove.Bind(AutomationProperties.NameProperty, new Binding("RemoveName"));
        Grid.SetColumn(remove, 2);
        header.Children.Add(remove);
        stack.Children.Add(header);

        var snapshot = new StackPanel { Spacing = 3 };
        snapshot.Bind(IsVisibleProperty, new Binding("HasSnapshot"));
        // All eight lines sit in one panel, so they show and hide together with HasSnapshot.
        foreach (var path in new[] { "BandText", "ReceivedText", "CountsText", "StorageText", "BatteryText", "ScanText", "UnusedText", "SystemText" })
            snapshot.Children.Add(Text(path, "small"));
        stack.Children.Add(snapshot);

        var findings = new ItemsControl
        {
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<PhoneFindingRowViewModel>((_, _) =>
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var badge = new Border { Classes = { "chip" }, Child = Text("Badge", "small") };
                badge.BindClass("warning", new Binding("IsWarning"), null);
                row.Children.Add(badge);
                row.Children.Add(Text("Title", "small"));
                return row;
            }),
        };
        findings.Bind(ItemsControl.ItemsSourceProperty, new Binding("Findings"));
        findings.Bind(IsVisibleProperty, new Binding("HasFindings"));
        stack.Children.Add(findings);

        // The button's text and command come from the row, which toggles ShowHistory to open or
        // close the list below.
        var historyButton = new Button { Classes = { "link" }, HorizontalAlignment = HorizontalAlignment.Left };
        historyButton.Bind(ContentControl.ContentProperty, new Binding("HistoryButtonText"));
        historyButton.Bind(Button.CommandProperty, new Binding("ToggleHistoryCommand"));
        historyButton.Bind(IsVisibleProperty, new Binding("HasHistory"));
        stack.Children.Add(historyButton);
        var history = new ItemsControl();
        history.Bind(ItemsControl.ItemsSourceProperty, new Binding("History"));
        history.Bind(IsVisibleProperty, new Binding("ShowHistory"));
        stack.Children.Add(history);
        return card;
    }

    /// <summary>
    /// Every line wraps and binds its text to the given path, with the classes added in the order
    /// given.
    /// </summary>
    private static TextBlock Text(string path, params string[] classes)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
