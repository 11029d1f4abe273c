using Vallevan.Core.Localization;
using Vallevan.Core.Privacy;

namespace Vallevan.App.ViewModels;

/// <summary>Temizlik kuralı olan bir site (kural taksonomisine göre satır).</summary>
public sealed record CookieKeepRowViewModel(string Domain, string Browser)
{
    /// <summary>Bu kuralın geçerli olduğu tarayıcı adı.</summary>
    public string BrowserText =>
        string.IsNullOrEmpty(Browser) ? L.T("tüm tarayıcılar") : CookieBrowsers.DisplayName(Browser);
}
