/*
 * Builds the whole phones screen in code rather than markup: a header, a notice banner and a
 * scrolling body, stacked in the three rows of a root grid. Every builder returns a detached
 * control tree whose bindings name view-model properties by string. Those bindings resolve later
 * against the DataContext that the tree inherits from this view. The body holds two side-by-side
 * cards for the connection state and the pairing handshake, a privacy note, and a list of paired
 * phones. Each phone card is produced by a per-item template.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Vallevan.App.Localization;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;

namespace Vallevan.App.Views;

/// <summary>
/// Paired-phone management: the "pair a new phone" handshake panel and the list of paired phones.
/// </summary>
public partial class PhonesView : UserControl
{
    public PhonesView() => InitializeComponent();

    /// <summary>
    /// Rows "Auto,Auto,*" give the header and banner their natural height and leave the rest to the
    /// body's ScrollViewer. That is why only the body scrolls. The name scope registers this view
    /// as "Root" and is attached and completed only after all three children are added.
    /// </summary>
    private void InitializeComponent()
    {
        Name = "Root";
        var nameScope = new NameScope();
        nameScope.Register("Root", this);

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(28, 24, 28, 20),
        };
        Content = root;

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildStatusBanner());
        root.Children.Add(BuildBody());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Resolves a localization key at construction time by running the markup extension by hand
    /// with no service provider. The resulting string is fixed once. It is not a live binding, so
    /// labels built here will not follow a later culture change.
    /// </summary>
    private static string T(string key) => new TExtension(key).ProvideValue(null!);

    /// <summary>
    /// Binding to the resource observable, rather than reading the resource once, lets the brush
    /// follow later changes to the resource lookup, such as a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Lays out a three-column header: a fixed icon tile, a title block that takes the remaining
    /// width, and a refresh button pinned right. The title, category chip, description and icon all
    /// come from view-model bindings.
    /// </summary>
    private static Control BuildHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 14,
        };

        var iconTile = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Top,
        };
        BindResource(iconTile, Border.BackgroundProperty, "VallevanAccentSoftBrush");
        var headerIcon = new PathIcon { Width = 24, Height = 24 };
        // IconKey is turned into path geometry by the shared Icon converter, so the header icon
        // changes with the view model.
        headerIcon.Bind(PathIcon.DataProperty, new Binding("IconKey") { Converter = Vallevan.App.Converters.Converters.Icon });
        BindResource(headerIcon, TemplatedControl.ForegroundProperty, "VallevanAccentTextBrush");
        iconTile.Child = headerIcon;
        header.Children.Add(iconTile);

        var titles = new StackPanel { Spacing = 4 };
        // Column 1 is the star column, so long titles and descriptions take the space left between
        // the icon tile and the refresh button.
        Grid.SetColumn(titles, 1);

        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var title = new TextBlock { Classes = { "h1" } };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        titleRow.Children.Add(title);
        var chip = new Border { Classes = { "chip" } };
        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
        chip.Child = chipText;
        titleRow.Children.Add(chip);
        titles.Children.Add(titleRow);

        var subtitle = new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 820,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Description"));
        titles.Children.Add(subtitle);
        header.Children.Add(titles);

        var refreshButton = new Button
        {
            Padding = new Thickness(14, 7, 14, 7),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(refreshButton, 2);
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        // The button's content is an icon plus a text panel, not a plain string. The accessible
        // name is therefore set explicitly to the same localized label.
        AutomationProperties.SetName(refreshButton, T("Yenile"));
        var refreshContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        refreshContent.Children.Add(new PathIcon { Data = Icons.Refresh, Width = 15, Height = 15 });
        refreshContent.Children.Add(new TextBlock { Text = T("Yenile") });
        refreshButton.Content = refreshContent;
        header.Children.Add(refreshButton);

        return header;
    }

    /// <summary>
    /// The banner sits in a StackPanel in row 1. Because that row is Auto-sized, hiding the banner
    /// through HasNotice collapses the row to just the host's top margin.
    /// </summary>
    private static Control BuildStatusBanner()
    {
        var bannerHost = new StackPanel { Spacing = 10, Margin = new Thickness(0, 14, 0, 0) };
        Grid.SetRow(bannerHost, 1);

        var banner = new Border { Classes = { "banner" } };
        // The two classes are driven by NoticeIsError and its negation, so whenever the binding
        // resolves exactly one of "error" and "success" is applied.
        banner.BindClass("error", new Binding("NoticeIsError"), null!);
        banner.BindClass("success", new Binding("!NoticeIsError"), null!);
        banner.Bind(IsVisibleProperty, new Binding("HasNotice"));

        var bannerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        bannerGrid.Children.Add(new PathIcon
        {
            Data = Icons.Info,
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(message, 1);
        message.Bind(TextBlock.TextProperty, new Binding("Notice"));
        bannerGrid.Children.Add(message);

        var dismissButton = new Button
        {
            Classes = { "icon" },
            Content = new PathIcon { Data = Icons.Close, Width = 14, Height = 14 },
        };
        Grid.SetColumn(dismissButton, 2);
        dismissButton.Bind(Button.CommandProperty, new Binding("DismissNoticeCommand"));
        // This button shows only an icon, so the tooltip and the automation name are its only text
        // for mouse and screen-reader users.
        ToolTip.SetTip(dismissButton, T("Kapat"));
        AutomationProperties.SetName(dismissButton, T("Bildirimi kapat"));
        bannerGrid.Children.Add(dismissButton);

        banner.Child = bannerGrid;
        bannerHost.Children.Add(banner);
        return bannerHost;
    }

    /// <summary>
    /// Assembles the scrollable body in order: the two-card grid, the privacy note, the list
    /// heading, the empty-state text and the phone list. Unlike the other builders, this one is an
    /// instance method and reads PhonesPanelTemplate for the list's items panel.
    /// </summary>
    private Control BuildBody()
    {
        var scroller = new ScrollViewer
        {
            Margin = new Thickness(0, 4, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scroller, 2);

        var body = new StackPanel { Spacing = 12 };
        scroller.Content = body;

        var cards = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 12,
        };
        // The connection card stays in the default column 0, while BuildPairingCard puts itself in
        // column 1. Moving either card's column setting would stack the two cards in one cell.
        cards.Children.Add(BuildConnectionCard());
        cards.Children.Add(BuildPairingCard());
        body.Children.Add(cards);

        var securityRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
        };
        var lockIcon = new PathIcon
        {
            Data = Icons.ShieldLock,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
        };
        BindResource(lockIcon, TemplatedControl.ForegroundProperty, "VallevanMutedBrush");
        securityRow.Children.Add(lockIcon);
        var securityNote = new TextBlock { Classes = { "small", "muted" }, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(securityNote, 1);
        securityNote.Bind(TextBlock.TextProperty, new Binding("PrivacyNote"));
        securityRow.Children.Add(securityNote);
        body.Children.Add(securityRow);

        body.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Text = T("Eşli telefonlar"),
            Margin = new Thickness(0, 6, 0, 0),
        });

        var emptyText = new TextBlock { Classes = { "muted" }, Text = T("Henüz eşli telefon yok.") };
        // The empty-state text depends only on ShowNoPhones, and the list below it is always
        // present. Keeping the two consistent is left to the view model.
        emptyText.Bind(IsVisibleProperty, new Binding("ShowNoPhones"));
        body.Children.Add(emptyText);

        var phoneList = new ItemsControl
        {
            ItemsPanel = PhonesPanelTemplate,
            ItemTemplate = new FuncDataTemplate<PhoneCardViewModel>((_, _) => BuildPhoneCard()),
        };
        phoneList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Phones"));
        body.Children.Add(phoneList);

        return scroller;
    }

    /// <summary>
    /// Shows the listener status and, depending on state, either a shortcut to settings or the
    /// address and fingerprint. It also shows optional hints about other addresses and the
    /// firewall.
    /// </summary>
    private static Control BuildConnectionCard()
    {
        var card = new Border { Classes = { "card" } };
        var content = new StackPanel { Spacing = 8 };
        card.Child = content;

        content.Children.Add(new TextBlock { Classes = { "h2" }, Text = T("Bağlantı") });

        var connectionStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };
        connectionStatus.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        connectionStatus.BindClass("danger", new Binding("HasLinkError"), null!);
        content.Children.Add(connectionStatus);

        var settingsButton = new Button
        {
            Content = T("Ayarlar'a git"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));
        // The settings button and the identity grid below are bound to IsListening and its
        // negation. They swap places, and one of them is always visible.
        settingsButton.Bind(IsVisibleProperty, new Binding("!IsListening"));
        content.Children.Add(settingsButton);

        var identity = BuildIdentityGrid(centerLabels: true, addressFontSize: 15);
        identity.Bind(IsVisibleProperty, new Binding("IsListening"));
        content.Children.Add(identity);

        var connectionHint = new TextBlock { Classes = { "small", "muted" }, TextWrapping = TextWrapping.Wrap };
        connectionHint.Bind(TextBlock.TextProperty, new Binding("OtherAddressesText"));
        // IsNotNull only hides the hint for null, so an empty string still shows an empty line.
        // The firewall panel below follows the same rule with FirewallText.
        connectionHint.Bind(IsVisibleProperty, new Binding("OtherAddressesText") { Converter = ObjectConverters.IsNotNull });
        content.Children.Add(connectionHint);

        var firewallPanel = new StackPanel { Spacing = 6 };
        firewallPanel.Bind(IsVisibleProperty, new Binding("FirewallText") { Converter = ObjectConverters.IsNotNull });

        var firewallRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
        };
        var shieldIcon = new PathIcon
        {
            Data = Icons.ShieldCheck,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        BindResource(shieldIcon, TemplatedControl.ForegroundProperty, "VallevanMutedBrush");
        firewallRow.Children.Add(shieldIcon);
        var firewallNote = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(firewallNote, 1);
        firewallNote.Bind(TextBlock.TextProperty, new Binding("FirewallText"));
        firewallRow.Children.Add(firewallNote);
        firewallPanel.Children.Add(firewallRow);

        var addRuleButton = new Button
        {
            Content = T("Kural ekle…"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        addRuleButton.Bind(Button.CommandProperty, new Binding("AddFirewallRuleCommand"));
        // The whole firewall panel appears when FirewallText is non-null. This button is further
        // limited to the case where FirewallNeedsRule is true, so a note can show without the
        // action.
        addRuleButton.Bind(IsVisibleProperty, new Binding("FirewallNeedsRule"));
        firewallPanel.Children.Add(addRuleButton);
        content.Children.Add(firewallPanel);

        return card;
    }

    /// <summary>
    /// Runs the pairing handshake UI. When no pairing is running, only the start button shows.
    /// While IsPairing is true, the panel with the code, identity, countdown, attempt count and
    /// cancel button replaces it.
    /// </summary>
    private static Control BuildPairingCard()
    {
        var card = new Border { Classes = { "card" } };
        Grid.SetColumn(card, 1);
        var content = new StackPanel { Spacing = 8 };
        card.Child = content;

        content.Children.Add(new TextBlock { Classes = { "h2" }, Text = T("Telefon ekle") });
        content.Children.Add(new TextBlock
        {
            Classes = { "small", "muted" },
            TextWrapping = TextWrapping.Wrap,
            Text = T("Telefonda Vallevan › Ayarlar › Bilgisayara gönder'i açın; adresi ve kodu yazın. Telefon bu bilgisayarın parmak izini gösterir: buradakiyle aynı olmalı. Sonra burada “Bu telefon eklensin mi?” diye sorulur."),
        });

        var startButton = new Button
        {
            Classes = { "accent" },
            Content = T("Eşleme kodu oluştur"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        startButton.Bind(Button.CommandProperty, new Binding("StartPairingCommand"));
        startButton.Bind(IsVisibleProperty, new Binding("!IsPairing"));
        content.Children.Add(startButton);

        var pairingPanel = new StackPanel { Spacing = 6 };
        pairingPanel.Bind(IsVisibleProperty, new Binding("IsPairing"));

        pairingPanel.Children.Add(new TextBlock { Classes = { "small", "muted" }, Text = T("Eşleme kodu") });

        // A selectable text block lets the user copy the code, and its large spaced font makes it
        // easy to read off and type on the phone.
        var code = new SelectableTextBlock
        {
            FontSize = 34,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 4,
        };
        code.Bind(TextBlock.TextProperty, new Binding("PairCode"));
        pairingPanel.Children.Add(code);

        // This is the second identity grid, bound to the same AddressText and FingerprintText as
        // the connection card. Both cards therefore always show the same values. Passing null
        // leaves the address at its style's font size.
        pairingPanel.Children.Add(BuildIdentityGrid(centerLabels: false, addressFontSize: null));

        var pairingFooter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var expiresIn = new TextBlock { Classes = { "small" }, VerticalAlignment = VerticalAlignment.Center };
        expiresIn.Bind(TextBlock.TextProperty, new Binding("PairRemainingText"));
        pairingFooter.Children.Add(expiresIn);
        var pairingStatus = new TextBlock { Classes = { "small", "muted" }, VerticalAlignment = VerticalAlignment.Center };
        pairingStatus.Bind(TextBlock.TextProperty, new Binding("PairAttemptsText"));
        pairingFooter.Children.Add(pairingStatus);
        var cancelButton = new Button { Classes = { "compact" }, Content = T("İptal") };
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelPairingCommand"));
        pairingFooter.Children.Add(cancelButton);
        pairingPanel.Children.Add(pairingFooter);
        content.Children.Add(pairingPanel);

        // The result line sits outside the pairing panel, so its visibility depends only on
        // HasPairMessage and it can stay on screen after IsPairing turns false. The danger and
        // accent classes are mutually exclusive in the same way as the banner's.
        var result = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };
        result.BindClass("danger", new Binding("PairMessageIsError"), null!);
        result.BindClass("accent", new Binding("!PairMessageIsError"), null!);
        result.Bind(TextBlock.TextProperty, new Binding("PairMessage"));
        result.Bind(IsVisibleProperty, new Binding("HasPairMessage"));
        content.Children.Add(result);

        return card;
    }

    /// <summary>
    /// Builds a two-by-two label and value grid. The 110-unit label column keeps "Adres" and
    /// "Parmak izi" aligned whatever their values. For example, the connection card passes true and
    /// 15, which centers the labels vertically against the address's 15-point monospace text.
    /// </summary>
    private static Grid BuildIdentityGrid(bool centerLabels, double? addressFontSize)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 4,
        };

        var addressLabel = new TextBlock { Classes = { "small", "muted" }, Text = T("Adres") };
        if (centerLabels)
            addressLabel.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(addressLabel);

        var address = new TextBlock { Classes = { "mono" } };
        Grid.SetColumn(address, 1);
        address.Bind(TextBlock.TextProperty, new Binding("AddressText"));
        // The pattern match applies a size only when the caller passes one. A null argument leaves
        // the value from the "mono" class or its defaults untouched.
        if (addressFontSize is { } fontSize)
            address.FontSize = fontSize;
        grid.Children.Add(address);

        var fingerprintLabel = new TextBlock { Classes = { "small", "muted" }, Text = T("Parmak izi") };
        Grid.SetRow(fingerprintLabel, 1);
        if (centerLabels)
            fingerprintLabel.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(fingerprintLabel);

        var fingerprint = new TextBlock { Classes = { "mono" } };
        Grid.SetRow(fingerprint, 1);
        Grid.SetColumn(fingerprint, 1);
        fingerprint.Bind(TextBlock.TextProperty, new Binding("FingerprintText"));
        grid.Children.Add(fingerprint);

        return grid;
    }
}
