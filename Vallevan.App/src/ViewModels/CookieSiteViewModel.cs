using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Localization;
using Vallevan.Core.Privacy;

namespace Vallevan.App.ViewModels;

/// <summary>Çerez taramasında bulunan bir site — koru listesine eklenebilir.</summary>
public sealed partial class CookieSiteViewModel : ObservableObject
{
    public CookieSiteViewModel(CookieSite site, bool suggested)
    {
        Domain = site.Domain;
        // The text is fully formatted before L.T sees it, so the count and browser names are
        // already in it. Browsers are joined with ", ", e.g. "57 çerez · Chrome, Firefox".
        CountText = L.T($"{site.Count} çerez · {string.Join(", ", site.Browsers.Select(CookieBrowsers.DisplayName))}");
        Suggested = suggested;
    }

    public string Domain { get; }

    /// <summary>Siteyi tanıtmak için çerez sayısı ve kaynak tarayıcı özeti (ör. "57 çerez · Chrome").</summary>
    public string CountText { get; }

    /// <summary>Bu site koru listesi için öneriliyor mu?</summary>
    public bool Suggested { get; }

    /// <summary>Eylem düğmesi erişilebilir adı — «Ekle: site.com».</summary>
    public string AddName => L.T($"Ekle: {Domain}");

    /// <summary>
    /// Generated property raises change notification for bindings. It starts false and is never set
    /// from the site.
    /// </summary>
    [ObservableProperty]
    public partial bool IsAdded { get; set; }
}

/// <summary>Koru listesine site ekleme diyaloğunda bir tarayıcı seçeneği.</summary>
public sealed record CookieBrowserOption(string Key, string Name)
{
    /// <summary>
    /// The list shows Name when no item template is given.
    /// </summary>
    public override string ToString() => Name;
}
