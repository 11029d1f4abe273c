/*
 * Turns a battery's charge-limit state into a report finding, the actions it offers and undo
 * records, for two back ends: UPower over D-Bus and the kernel's end-threshold file. UPower values
 * come from running UPowerReadArgs and passing the output to ParseUPower; sysfs writes are shaped
 * by SysfsWrite. ChargeLimitState.PrefersUPower chooses the back end in both ToFinding and
 * Actions. Every action id starts with "charge-limit:". The two UPower toggles are fixed ids,
 * while sysfs ids carry the percent, which PercentOf reads back when Before records the prior
 * state for undo and Title describes the change.
 */
using System.Text.Json;
using Vallevan.Core.Localization;
using static Vallevan.Core.Localization.L;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform.Elevation;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Battery charge limit on Linux: read and switched through UPower where it supports thresholds, otherwise read from
/// and written to the kernel's end-threshold file.
/// </summary>
public static class ChargeLimitRules
{
    public static string Group => T("Pil");

    /// <summary>
    /// Builds the UPower device object path by appending the battery name after "battery_".
    /// </summary>
    public static string UPowerPath(string battery) => "/org/freedesktop/UPower/devices/battery_" + battery;

    /// <summary>
    /// The four properties are requested in this order, and ParseUPower reads the results by the
    /// same position, so reordering them changes which value lands in which tuple field.
    /// </summary>
    public static string[] UPowerReadArgs(string battery) =>
        ["--system", "--json=short", "get-property", "org.freedesktop.UPower", UPowerPath(battery), "org.freedesktop.UPower.Device",
         "ChargeThresholdSupported", "ChargeThresholdEnabled", "ChargeStartThreshold", "ChargeEndThreshold"];

    /// <summary>
    /// The flag is passed as a D-Bus boolean ("b") and spelled true or false.
    /// </summary>
    public static string[] UPowerEnableArgs(string battery, bool enable) =>
        ["--system", "call", "org.freedesktop.UPower", UPowerPath(battery), "org.freedesktop.UPower.Device",
         "EnableChargeThreshold", "b", enable ? "true" : "false"];

    /// <summary>
    /// Four <c>get-property --json</c> outputs, one per line, each <c>{"data":&lt;value&gt;,"type":"…"}</c>.
    /// A line that cannot be parsed or has no <c>data</c> yields no value for its property.
    /// </summary>
    public static (bool? Supported, bool? Enabled, int? Start, int? End) ParseUPower(string output)
    {
        // Holds one entry per non-empty line, either that line's data or null, so each property is
        // found by its index.
        List<JsonElement?> values = [];
        foreach (string line in (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                // Clone is needed because data would otherwise point into doc, which is disposed
                // at the end of this iteration.
                values.Add(doc.RootElement.TryGetProperty("data", out JsonElement data) ? data.Clone() : null);
            }
            catch (JsonException)
            {
                values.Add(null);
            }
        }
        bool? Bool(int i)
        {
            // Only a JSON true or false counts; a missing index, a number or a string gives null.
            if (i >= values.Count || values[i] is not { ValueKind: JsonValueKind.True or JsonValueKind.False } v) return null;
            return v.GetBoolean();
        }
        int? Int(int i)
        {
            // A threshold must be a whole number from 1 to 100: data 80 gives 80, while 0, 101 or
            // 80.5 give null.
            return i < values.Count && values[i] is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out int n) && n is > 0 and <= 100
                ? n
                : null;
        }
        return (Bool(0), Bool(1), Int(2), Int(3));
    }

    /// <summary>
    /// Destination and percent for the end-threshold write, in <see cref="Vallevan.Core.Platform.Elevation.HelperPolicy"/>'s
    /// forms. <c>null</c> when the battery name is not allowed or the percent is out of range.
    /// </summary>
    public static (string Path, string Value)? SysfsWrite(string battery, int percent)
    {
        // The battery must be in the helper's allowlist, and percent 0 or 101 returns null.
        if (!HelperPolicy.ChargeLimitBatteryNames.Contains(battery) || percent is < 1 or > 100) return null;
        // Invariant culture keeps the value as plain digits, so 80 becomes "80" whatever the UI
        // culture is.
        return (HelperPolicy.ChargeEndThresholdPath(battery), percent.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public const string ActionPrefix = "charge-limit:";
    public const string ActionUPowerOn = "charge-limit:upower-on";
    public const string ActionUPowerOff = "charge-limit:upower-off";

    /// <summary>
    /// Percents offered for the sysfs back end; Actions drops whichever one equals the current
    /// threshold.
    /// </summary>
    public static readonly int[] Choices = [80, 90, 100];

    public static string ActionFor(int percent) => ActionPrefix + percent.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static int? PercentOf(string actionId)
    {
        // NumberStyles.None rejects signs, spaces and separators: "charge-limit:85" gives 85,
        // while "charge-limit:+85", "charge-limit:0" and "charge-limit:upower-on" give null.
        return actionId.StartsWith(ActionPrefix, StringComparison.Ordinal)
               && int.TryParse(actionId[ActionPrefix.Length..], System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out int p) && p is >= 1 and <= 100
            ? p
            : null;
    }

    /// <summary>
    /// Tests the prefix only, so it is true for the UPower toggle ids as well as for percent ids.
    /// </summary>
    public static bool IsChargeLimitAction(string? actionId) => actionId?.StartsWith(ActionPrefix, StringComparison.Ordinal) == true;

    public static Finding? ToFinding(ChargeLimitState s, string moduleId)
    {
        string title, detail, current;
        if (s.PrefersUPower)
        {
            // Shows "start–end" when both UPower thresholds are known and the end alone otherwise;
            // with neither, the title leaves the value out.
            current = s is { UPowerEnd: { } e, UPowerStart: { } b }
                ? Percent(L.Number(b)) + "–" + Percent(L.Number(e))
                : s.UPowerEnd is { } only ? Percent(L.Number(only)) : null!;
            title = s.UPowerEnabled == true
                ? (current != null ? T($"Pil şarj sınırı açık ({s.Battery}, {current})") : T($"Pil şarj sınırı açık ({s.Battery})"))
                : T($"Pil şarj sınırı kapalı ({s.Battery})");
            detail = T("Pili sürekli %100'de tutmak yıpranmayı hızlandırır.") + " " +
                     T($"Sınır açıkken şarj {StopPoint(s)} durur; bu, GNOME Ayarlar › Güç'teki \"Pil sağlığını koru\" ile aynı ayardır (UPower, parola sormaz). Karşılığında tam şarjla kullanım süresi kısalır; uzun bir yolculuktan önce kapatabilirsiniz.");
        }
        else if (s.EndThreshold is { } end)
        {
            // An end of 100 is reported as having no limit, while 80 is reported as a limit at 80.
            current = end < 100 ? T($"Pil şarj sınırı %{end} ({s.Battery})") : T($"Pil şarj sınırı yok ({s.Battery}, %100'e kadar dolar)");
            title = current;
            detail = T("Pili sürekli %100'de tutmak yıpranmayı hızlandırır; %80–90'da durdurmak ömrü uzatır ama tam şarjla kullanım süresi kısalır.") + " " +
                     (s.SysfsWritable
                         ? T("Vallevan değeri çekirdeğin şarj sınırı dosyasına yazar (yönetici parolası sorulur).")
                         : T("Bu pilin adı Vallevan'ın yazabildikleri arasında değil; değer yalnızca gösterilir.")) + " " +
                     T("Bazı dizüstüler değeri yeniden başlatınca unutur; o zaman yeniden ayarlayın.");
        }
        else return null;

        // One finding per battery, with the battery name appended to the prefix; it is Info-level,
        // never fixed in bulk, and carries the state as Payload.
        return new Finding
        {
            Id = ActionPrefix + s.Battery,
            ModuleId = moduleId,
            Group = Group,
            Title = title,
            Detail = detail,
            Severity = Severity.Info,
            CanFix = false,
            SelectedByDefault = false,
            Payload = s
        };
    }

    /// <summary>
    /// Uses UPower's end percent when it is known, otherwise a generic "at the set threshold"
    /// phrase.
    /// </summary>
    static string StopPoint(ChargeLimitState s) => s.UPowerEnd is { } e ? T($"%{e}'de") : T("belirlenen eşikte");

    public static IReadOnlyList<FindingAction> Actions(ChargeLimitState s)
    {
        // UPower offers exactly one toggle: "on" unless Enabled is exactly true, so an unknown
        // state also offers turning it on.
        if (s.PrefersUPower)
            return s.UPowerEnabled != true
                ? [new(ActionUPowerOn, T("Pil sağlığını koru"), IsDestructive: false)
                {
                    Confirmation = L.T($"{s.Battery} için şarj {StopPoint(s)} duracak (GNOME'daki \"Pil sağlığını koru\"). Pil daha yavaş yıpranır ama tam şarjla kullanım süresi kısalır. Değişiklikler sayfasından geri alınabilir.")
                }]
                : [new(ActionUPowerOff, T("Sınırı kapat"), IsDestructive: false)
                {
                    Confirmation = L.T($"{s.Battery} için şarj sınırı kapatılacak: pil yeniden %100'e kadar dolar (daha uzun kullanım, daha hızlı yıpranma). Değişiklikler sayfasından geri alınabilir.")
                }];
        // Sysfs actions need a battery the helper may write and a known current end; otherwise
        // nothing is offered.
        if (!s.SysfsWritable || s.EndThreshold is not { } current) return [];
        // With a current end of 80 this yields 90 and 100; with 85 it yields all three. Each
        // requires elevation, and for c = 80 the confirmation says full-charge runtime is about 20
        // percent shorter (100 − c).
        return Choices.Where(c => c != current).Select(c => new FindingAction(ActionFor(c),
            c < 100 ? T($"%{c}'de durdur") : T("Sınırı kaldır (%100)"),
            IsDestructive: false, RequiresElevation: true)
        {
            Confirmation = (c < 100
                             ? L.T($"{s.Battery} için şarj %{c}'de duracak. Pil daha yavaş yıpranır ama tam şarjla kullanım süresi yaklaşık %{100 - c} kısalır.")
                             : L.T($"{s.Battery} için şarj sınırı kaldırılacak: pil %100'e kadar dolar (daha uzun kullanım, daha hızlı yıpranma)."))
                         + " " + L.T($"Önceki değer (%{current}) saklanır, Değişiklikler sayfasından geri alınabilir. Yönetici parolası sorulur.")
        }).ToList();
    }

    /// <summary>State before the change, kept so it can be undone.</summary>
    public static ChargeLimitUndo? Before(ChargeLimitState fresh, string actionId)
    {
        // An undo record for a UPower toggle needs the current enabled flag; if it is unknown, no
        // record is made.
        if (actionId is ActionUPowerOn or ActionUPowerOff)
        {
            if (fresh.UPowerEnabled is not { } on) return null;
            // Stores the battery, the "upower" method tag, the current UPower end, the current
            // flag and the flag being set.
            return new ChargeLimitUndo(fresh.Battery, "upower", fresh.UPowerEnd, on, null,
                NewEnabled: actionId == ActionUPowerOn);
        }
        // Sysfs needs both the target percent from the id and the current end: "charge-limit:90"
        // with a current end of 80 records previous 80 and new 90.
        return PercentOf(actionId) is { } pct
            && fresh.EndThreshold is { } before
                ? new ChargeLimitUndo(fresh.Battery, "sysfs", before, null, NewEnd: pct, NewEnabled: null)
                : null;
    }

    /// <summary>
    /// The method tag picks the wording; sysfs titles show both the new and the previous percent.
    /// </summary>
    public static string Title(ChargeLimitUndo u) => u.Method == "upower"
        ? (u.NewEnabled == true
            ? T($"Pil sağlığını koruma açıldı ({u.Battery})")
            : T($"Pil şarj sınırı kapatıldı ({u.Battery})"))
        : T($"Pil şarj sınırı %{u.NewEnd} yapıldı ({u.Battery}; önceki %{u.PreviousEnd})");
}
