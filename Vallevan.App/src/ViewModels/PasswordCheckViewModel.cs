using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Security;

namespace Vallevan.App.ViewModels;

/// <summary>
/// The password leak check page. The password is handed to
/// <see cref="PasswordCheckModule.CheckAsync"/> as a character buffer and is never stored on
/// the view model; the buffer is wiped once the check ends. Only the result is kept.
/// </summary>
public partial class PasswordCheckViewModel : ViewModelBase
{
    public const string PageKey = "password-check";

    private readonly PasswordCheckModule _module;

    public PasswordCheckViewModel(PasswordCheckModule module)
    {
        _module = module;
    }

    public string Name => _module.Name;
    public string Description => _module.Description;
    public string CategoryName => _module.Category.DisplayName();
    public string IconKey => _module.Id;

    /// <summary>The short, plain-language answer to "how does this check the password?".</summary>
    public string HowItWorks => PasswordCheckModule.HowItWorks;

    /// <summary>The short, plain-language answer to "what leaves the computer?".</summary>
    public string WhatIsSent => PasswordCheckModule.WhatIsSent;

    [ObservableProperty] private bool _showHowItWorks;

    /// <summary>True while the password box is not empty.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))]
    private bool _hasInput;

    /// <summary>True while a check is running.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck), nameof(IsBusy))]
    public partial bool IsChecking { get; private set; }

    public bool IsBusy => IsChecking;
    /// <summary>
    /// Both inputs notify CanCheck, so the button re-enables as soon as a check ends or text is
    /// typed.
    /// </summary>
    public bool CanCheck => HasInput && !IsChecking;

    /// <summary>The outcome of the last check. Null until the first check.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult), nameof(ShowSeen), nameof(ShowClean))]
    public partial PasswordCheckResult? Result { get; private set; }

    public bool HasResult => Result != null;

    /// <summary>The password was found in a known leak.</summary>
    public bool ShowSeen => Result is { Seen: true };

    /// <summary>The password was not found.</summary>
    public bool ShowClean => Result is { Seen: false };
    public string ResultText => Result?.Text ?? "";

    /// <summary>What was sent to the server: the first characters of the hash.</summary>
    public string SentText => Result is { } done
        ? L.T($"Sunucuya giden: {PwnedPasswordRules.RangeBase}{done.SentPrefix} (özetin ilk 5 karakteri). Parola kutudan silindi.")
        : "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; private set; }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// ResultText and SentText are computed from Result but not listed in its attribute, so they
    /// are raised here.
    /// </summary>
    partial void OnResultChanged(PasswordCheckResult? value)
    {
        OnPropertyChanged(nameof(ResultText));
        OnPropertyChanged(nameof(SentText));
    }

    /// <summary>
    /// Checks one password. The caller passes a mutable buffer, which is wiped here once the
    /// check ends. The lookup runs off the UI thread.
    /// </summary>
    public async Task CheckAsync(char[] password)
    {
        // A second check while one is running is dropped, but its buffer is still wiped so no copy
        // of that password lingers.
        if (IsChecking)
        {
            PwnedPasswordRules.Wipe(password);
            return;
        }

        IsChecking = true;
        Error = null;
        // Clearing the old result first keeps a stale answer from showing beside a new error.
        Result = null;
        try
        {
            // Task.Run keeps the hashing and network wait off the UI thread; no cancellation is
            // offered, so a started check runs to completion.
            Result = await Task.Run(() => _module.CheckAsync(password, System.Threading.CancellationToken.None));
        }
        catch (PasswordCheckException problem)
        {
            Error = L.T($"Denetlenemedi: {problem.Message}");
        }
        catch (Exception problem)
        {
            // The base exception is used so wrapped failures show their inner message rather than
            // a generic wrapper text.
            Error = L.T($"Denetlenemedi: {problem.GetBaseException().Message}");
        }
        finally
        {
            // Runs on success and on every failure, so the password buffer is always wiped once
            // the check ends.
            PwnedPasswordRules.Wipe(password);
            IsChecking = false;
        }
    }
}
