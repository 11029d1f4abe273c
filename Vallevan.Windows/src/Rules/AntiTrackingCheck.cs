/*
 * Models anti-tracking settings as groups of registry values and turns each checked setting into a
 * Finding for display. TrackingSetting holds the localized texts and derives its elevation needs
 * from its values. TrackingCheck pairs a setting with its detected state, the current readings and
 * an optional restore entry. ToFinding chooses the group, detail text, item lines and the
 * selection and elevation flags from that state. Reverted and OffByVallevan checks need a restore
 * entry because Detail reads its timestamp.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>İzleme ayarı tanımı.</summary>
public sealed record TrackingSetting(
    string Id,
    string Title,
    string OnText,
    string OffEffect,
    IReadOnlyList<TrackingValue> Values,
    bool SelectedByDefault,
    string? OpenTarget = null)
{
    public IReadOnlyList<TrackingValue> AlsoOffWhen { get; init; } = Array.Empty<TrackingValue>();

    /// <summary>Etki metnine politika notu eklenir.</summary>
    public bool PolicyNote { get; init; }

    public string DisplayTitle => L.T(Title);
    public string OnTextDisplay => L.T(OnText);
    /// <summary>
    /// Appends a space and the shared policy note only when PolicyNote is set; otherwise this is
    /// just the translated OffEffect.
    /// </summary>
    public string OffEffectText => L.T(OffEffect) + (PolicyNote ? " " + AntiTrackingRules.PolicyNoteText : "");

    /// <summary>
    /// The default accepts every environment, so a setting applies everywhere unless a narrower
    /// predicate is supplied.
    /// </summary>
    public Func<TrackingEnvironment, bool> AppliesTo { get; init; } = _ => true;

    /// <summary>Değerlerden en az biri yönetici gerektiriyorsa.</summary>
    public bool RequiresElevation => Values.Any(v => v.Root == RegistryRoot.LocalMachine || v.Key.StartsWith(@"Software\Policies\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike RequiresElevation, this ignores the policies-path test, so a current-user value under
    /// Software\Policies\ needs elevation but is not machine-wide.
    /// </summary>
    public bool IsMachineWide => Values.Any(v => v.Root == RegistryRoot.LocalMachine);
}

/// <summary>
/// A null Current is passed to AntiTrackingRules.Describe for display.
/// </summary>
public sealed record TrackingReading(TrackingValue Value, object? Current);

/// <summary>Bir ayarın denetim sonucu.</summary>
public sealed record TrackingCheck(
    TrackingSetting Setting,
    TrackingState State,
    IReadOnlyList<TrackingReading> Readings,
    TrackingRestoreEntry? Restore)
{
    public static string GroupReverted => L.T("Windows geri açtı (yeniden kapatılabilir)");
    public static string GroupOn => L.T("Kapatılabilir");
    public static string GroupRestorable => L.T("Vallevan'ın kapattıkları (geri alınabilir)");
    public static string GroupOff => L.T("Zaten kapalı");

    /// <summary>Bugün yapılacak düzeltme var mı.</summary>
    public bool CanTurnOff => State is TrackingState.Reverted or TrackingState.On;

    /// <summary>
    /// Path shows only the first value, so Values must not be empty. Reverted findings are always
    /// preselected, On findings follow the setting's default, and Off findings never ask for
    /// elevation. Payload carries this check so later handling of the finding can get it back.
    /// </summary>
    public Finding ToFinding(string moduleId, DateTimeOffset now) => new()
    {
        Id = "tracking:" + Setting.Id,
        ModuleId = moduleId,
        Group = State switch
        {
            TrackingState.Reverted => GroupReverted,
            TrackingState.On => GroupOn,
            TrackingState.OffByVallevan => GroupRestorable,
            _ => GroupOff
        },
        Title = Setting.DisplayTitle,
        Detail = Detail(now),
        Path = RegistryRootNames.Display(Setting.Values[0].Root, Setting.Values[0].Key),
        ItemCount = Setting.Values.Count,
        Items = Items(),
        Severity = Severity.Info,
        CanFix = CanTurnOff,
        SelectedByDefault = State == TrackingState.Reverted || (State == TrackingState.On && Setting.SelectedByDefault),
        RequiresElevation = State != TrackingState.Off && Setting.RequiresElevation,
        SafeToAutoApply = false,
        Timestamp = Restore?.ChangedAt,
        Payload = this
    };

    /// <summary>
    /// Restore is dereferenced with ! for Reverted and OffByVallevan, so those states must always come
    /// with a restore entry.
    /// </summary>
    private string Detail(DateTimeOffset now) => State switch
    {
        TrackingState.Reverted =>
            L.T($"Yeniden açık: Vallevan bunu {TimeFormatter.Relative(Restore!.ChangedAt, now)} kapatmıştı; büyük olasılıkla bir Windows güncellemesi geri açtı (ya da siz Ayarlar'dan açtınız).")
            + " " + Setting.OffEffectText + " "
            + L.T("\"Açık kalsın\" Vallevan'ın kaydını unutur; kapatırsanız \"Geri al\" yine Vallevan'tan önceki değerlere döner."),
        TrackingState.On =>
            Setting.OnTextDisplay + " " + Setting.OffEffectText + " " + L.T("Önceki değerler saklanır; \"Geri al\" eylemi onları geri yazar."),
        TrackingState.OffByVallevan =>
            L.T($"Kapalı: Vallevan {TimeFormatter.Relative(Restore!.ChangedAt, now)} kapattı. \"Geri al\" önceki değerleri geri yazar (ayarlanmamış olanlar silinir)."),
        _ => L.T("Kapalı; yapılacak bir şey yok.")
    };

    /// <summary>
    /// For settings Vallevan turned off, this lists what undo will write back, with values that did
    /// not exist before shown as deleted. Otherwise it lists the readings, adding the target Off
    /// value when the setting can be turned off.
    /// </summary>
    private IReadOnlyList<string> Items()
    {
        // If OffByVallevan arrives without a restore entry, this falls through to the plain
        // readings list.
        if (State == TrackingState.OffByVallevan && Restore is not null)
        {
            var unset = L.T("silinir (ayarlanmamıştı)");
            return Restore.Values.Select(s => L.T($"{s.Display}: geri alınınca {(s.Existed ? s.Data : unset)}")).ToList();
        }
        return Readings.Select(r => CanTurnOff
            ? L.T($"{r.Value}: şu an {AntiTrackingRules.Describe(r.Current)} → {r.Value.Off.ToString(CultureInfo.InvariantCulture)}")
            : $"{r.Value}: {AntiTrackingRules.Describe(r.Current)}").ToList();
    }
}
