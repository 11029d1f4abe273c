using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Design;
using Vallevan.Core.Explain;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Settings;

namespace Vallevan.App.ViewModels;

/// <summary>
/// Drives the "Ask the local AI" panel below one finding's own explanation.
///
/// The explanation itself is Vallevan's own and is the answer by default. The model adds a
/// second author, so asking it is a person's deliberate choice, kept in view afterwards
/// labelled unverified, and the question shown to them is the exact one that will be sent.
/// </summary>
public sealed partial class ExplanationViewModel : ViewModelBase
{
    private readonly ExplainModule _module;
    private readonly Finding _finding;
    private readonly ISettingsProvider _settings;

    private Explanation? _explanation;
    private string? _prompt;
    private CancellationTokenSource? _cts;

    public ExplanationViewModel(ExplainModule module, Finding finding, ISettingsProvider settings)
    {
        _module = module;
        _finding = finding;
        _settings = settings;
        ToggleName = L.T($"Bunu açıkla: {finding.Title}");
    }

    /// <summary>
    /// Builds the explanation for a finding of the given module. A <see cref="DesignModule"/> is
    /// filed under its own explain id rather than the one its module would give.
    /// </summary>
    public static ExplanationViewModel For(ICareModule module, Finding finding, ISettingsProvider settings) =>
        new(module is DesignModule design
            ? ExplainModule.From(module) with { Id = design.ExplainId }
            : ExplainModule.From(module), finding, settings);

    public string ToggleName { get; }

    public string ToggleToolTip => L.T(IsExpanded ? "Açıklamayı gizle" : "Bunu açıkla");

    /// <summary>
    /// Whether the explanation's body is shown below the button. Changing it also announces
    /// <see cref="Content"/> and <see cref="ToggleToolTip"/>, and opening it refreshes the
    /// local AI state from the current settings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Content), nameof(ToggleToolTip))]
    public partial bool IsExpanded { get; set; }

    /// <summary>
    /// The explanation's body for the host below the button: this view model while expanded,
    /// nothing while shut.
    /// </summary>
    public ExplanationViewModel? Content => IsExpanded ? this : null;

    /// <summary>
    /// Built on first read and then kept, so the catalog lookup runs at most once per view model.
    /// </summary>
    private Explanation Explanation => _explanation ??= ExplanationCatalog.Explain(_module, _finding);

    public string WhatTitle => Explanation.WhatTitle;
    public string WhyTitle => Explanation.WhyTitle;
    public string ActionTitle => Explanation.ActionTitle;
    public string What => Explanation.What;
    public string Why => Explanation.Why;
    public string Action => Explanation.Action;

    /// <summary>A written catalog entry matched (not the generic fallback).</summary>
    public bool HasCatalogEntry => !Explanation.IsGeneric;

    public string SourceText => Explanation.IsGeneric
        ? L.T("Bu bulgu türü için Vallevan'ta yazılmış bir açıklama yok; bu genel bilgi bölümün tanımından ve satırın kendi metninden. Hiçbir yere gönderilmez.")
        : L.T("Vallevan'ın kendi açıklaması; bu bilgisayarda hazırlanır, hiçbir yere gönderilmez.");

    [ObservableProperty]
    public partial bool AiEnabled { get; private set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskAiCommand))]
    public partial bool AiReady { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiHint))]
    public partial string? AiHint { get; private set; }

    public bool HasAiHint => !string.IsNullOrEmpty(AiHint);

    /// <summary>The question as it will be sent; shown in full, and truncated visibly if it had to be.</summary>
    public string PromptText => _prompt ??= ExplainPrompt.Build(_module.Name, _finding, PrivacyRedactor.ForCurrentUser());

    [ObservableProperty]
    public partial bool ShowPrompt { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskAiCommand))]
    public partial bool IsAsking { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiAnswer))]
    public partial string? AiAnswer { get; private set; }

    public bool HasAiAnswer => !string.IsNullOrEmpty(AiAnswer);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAiStatus))]
    public partial string? AiStatus { get; private set; }

    public bool HasAiStatus => !string.IsNullOrEmpty(AiStatus);

    [ObservableProperty]
    public partial bool AiStatusIsError { get; private set; }

    public static string AiAnswerLabel => L.T("Yerel yapay zekâ yanıtı — doğrulanmamış; Vallevan'ın kendi açıklaması yukarıda");

    partial void OnIsExpandedChanged(bool value)
    {
        // Only opening refreshes, so settings changed while the panel stays open are noticed on
        // the next open or ask.
        if (value) RefreshAi();
    }

    private void RefreshAi()
    {
        var current = _settings?.Current;
        AiEnabled = current?.LocalAiEnabled ?? false;
        var validUrl = current is not null
                       && LocalAiEndpoint.TryNormalize(current.LocalAiBaseUrl, out _, out _);

        // current is non-null here because validUrl can only be true when current is not null.
        AiReady = AiEnabled && validUrl && !string.IsNullOrWhiteSpace(current!.LocalAiModel);
        // No hint is shown when the AI is off or ready; an invalid address is reported ahead of a
        // missing model.
        AiHint = !AiEnabled || AiReady
            ? null
            : !validUrl
                ? L.T("Ayarlar'daki yerel yapay zekâ adresi geçersiz.")
                : L.T("Yapay zekâya sormak için Ayarlar › Açıklama'dan bir model seçin.");
    }

    /// <summary>
    /// Both AiReady and IsAsking notify AskAiCommand, so the command re-evaluates whenever either
    /// changes.
    /// </summary>
    private bool CanAsk => AiReady && !IsAsking;

    [RelayCommand(CanExecute = nameof(CanAsk))]
    private async Task AskAiAsync()
    {
        var current = _settings?.Current;
        Uri endpoint;
        // Settings are read again here rather than trusting AiReady, because they may have changed
        // since the panel opened; if they no longer hold, the panel state is refreshed and nothing
        // is sent.
        if (current is null || !current.LocalAiEnabled
            || !LocalAiEndpoint.TryNormalize(current.LocalAiBaseUrl, out endpoint!, out _)
            || string.IsNullOrWhiteSpace(current.LocalAiModel))
        {
            RefreshAi();
            return;
        }

        // Each question gets a fresh token source, so a Cancel left over from an earlier ask
        // cannot stop this one; the old source is disposed first.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        IsAsking = true;
        // The previous answer and any error are cleared before asking, so a failed or cancelled
        // ask never leaves an older answer on screen as if it were the reply.
        AiAnswer = null;
        AiStatusIsError = false;
        AiStatus = L.T($"Yerel model ({current.LocalAiModel}) yanıtlıyor… en çok {OllamaClient.GenerateTimeout.TotalSeconds:0} saniye.");

        try
        {
            // Built per question rather than field-injected; endpoint and model are a
            // setting, and a field would need rebuilding whenever either changed anyway.
            using var client = new OllamaClient(LocalAiEndpoint.ToText(endpoint));
            var result = await client.GenerateAsync(current.LocalAiModel, PromptText, _cts.Token);
            if (result.Success)
            {
                AiAnswer = result.Value;
                AiStatus = null;
            }
            else
            {
                AiStatusIsError = true;
                AiStatus = result.Error;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled ask leaves AiStatusIsError false, so it is shown as a plain status
            // rather than an error.
            AiStatus = L.T("Vazgeçildi.");
        }
        finally
        {
            // IsAsking is reset on success, failure and cancellation alike; otherwise CanAsk would
            // stay false and the ask command would remain disabled.
            IsAsking = false;
        }
    }

    [RelayCommand]
    private void CancelAsk() => _cts?.Cancel();
}
