/*
 * Detects conflicting power managers from systemd unit-file states. ListArgs asks systemctl
 * list-unit-files for the four watched units, and Parse keeps each recognised row's unit and
 * state. EnabledManagers folds the enabled units into distinct manager names, counting tuned-ppd
 * as power-profiles-daemon. Evaluate raises a Medium finding only when two or more distinct
 * managers remain, and attaches the advice from Steps plus the raw enabled rows.
 */
using Vallevan.Core.Localization;
using static Vallevan.Core.Localization.L;
using Vallevan.Core.Modules;

namespace Vallevan.Linux.Modules;

/// <summary>One unit's <c>systemctl list-unit-files</c> row, kept as the raw state so the report can say which value Vallevan saw.</summary>
public sealed record PowerManagerUnit(string Unit, string State)
{
    /// <summary>True for unit-file states in which the unit is enabled, linked or an alias.</summary>
    public bool Enabled => State is "enabled" or "enabled-runtime" or "linked" or "linked-runtime" or "alias";
}

/// <summary>
/// Detects more than one enabled power manager among TLP, power-profiles-daemon (or tuned-ppd) and auto-cpufreq.
/// They manage the same settings and override each other; Vallevan only reports this and suggests manual steps,
/// it never disables any of them itself.
/// </summary>
public static class PowerManagerRules
{
    public const string Tlp = "TLP";
    public const string Ppd = "power-profiles-daemon";
    public const string AutoCpufreq = "auto-cpufreq";

    /// <summary>
    /// Only these units are queried, and Parse keeps only rows that name one of them.
    /// </summary>
    public static readonly string[] Units =
        ["tlp.service", "power-profiles-daemon.service", "tuned-ppd.service", "auto-cpufreq.service"];

    public static string[] ListArgs
    {
        get
        {
            // Leaves out the legend so that every output line is a unit row.
            List<string> args = ["list-unit-files", "--no-legend", "--plain"];
            args.AddRange(Units);
            return args.ToArray();
        }
    }

    public static IReadOnlyList<PowerManagerUnit> Parse(string output)
    {
        List<PowerManagerUnit> rows = [];
        foreach (string line in (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits on spaces or tabs, taking the first column as the unit and the second as the
            // state and ignoring the rest: "tlp.service enabled disabled" gives ("tlp.service",
            // "enabled").
            string[] parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // Lines with an unrecognised unit or fewer than two columns are dropped.
            if (parts.Length >= 2 && Units.Contains(parts[0])) rows.Add(new PowerManagerUnit(parts[0], parts[1]));
        }
        return rows;
    }

    public static IReadOnlyList<string> EnabledManagers(IEnumerable<PowerManagerUnit> units)
    {
        List<string> managers = [];
        foreach (var u in units.Where(u => u.Enabled))
        {
            // tuned-ppd is reported under the power-profiles-daemon name.
            string? manager = u switch
            {
                { Unit: "tlp.service" } => Tlp,
                { Unit: "power-profiles-daemon.service" or "tuned-ppd.service" } => Ppd,
                { Unit: "auto-cpufreq.service" } => AutoCpufreq,
                _ => null,
            };
            // Deduplicates in first-seen order, so having both power-profiles-daemon and tuned-ppd
            // enabled counts as one manager and does not raise a finding on its own.
            if (manager != null && !managers.Contains(manager)) managers.Add(manager);
        }
        return managers;
    }

    public static Finding? Evaluate(IReadOnlyList<PowerManagerUnit> units, string moduleId)
    {
        IReadOnlyList<string> enabled = EnabledManagers(units);
        // Zero or one enabled manager is not a conflict.
        if (enabled.Count < 2) return null;
        return new Finding
        {
            Id = "power-managers",
            ModuleId = moduleId,
            Group = T("Sistem"),
            Title = T($"Birden çok güç yöneticisi etkin: {string.Join(", ", enabled)}"),
            Detail = T("Aynı ayarları (işlemci hız kipi, USB / PCIe güç tasarrufu, şarj eşikleri) yönetirler ve birbirinin ayarını ezer: pil süresi ve performans tutarsızlaşır. Yalnızca biri etkin kalmalı; Vallevan hangisini tercih ettiğinizi bilemeyeceği için kendisi kapatmaz."),
            Severity = Severity.Medium,
            CanFix = false,
            SelectedByDefault = false,
            ManualSteps = Steps(enabled),
            Items = units.Where(u => u.Enabled).Select(u => u.Unit + " (" + u.State + ")").ToList()
        };
    }

    public static string Steps(IReadOnlyList<string> enabled)
    {
        List<string> order = [];
        // The auto-cpufreq advice always comes first when that manager is enabled.
        if (enabled.Contains(AutoCpufreq))
            order.Add(T("auto-cpufreq tek başına çalışmak üzere tasarlandı: ya onu kaldırın ('sudo auto-cpufreq --remove') ya da diğerlerini kapatın"));
        // TLP together with power-profiles-daemon gets a choose-one hint; otherwise only the one
        // present gets its own command. Enabled [TLP, auto-cpufreq] gives the auto-cpufreq advice
        // and then the TLP disable command.
        if (enabled.Contains(Tlp) && enabled.Contains(Ppd))
            order.Add(T("masaüstünün güç kipi düğmesini (Dengeli / Güç tasarrufu) kullanıyorsanız TLP'yi kapatın ('sudo systemctl disable --now tlp'); TLP'nin ayrıntılı ayarlarını istiyorsanız power-profiles-daemon'u maskeleyin ('sudo systemctl mask --now power-profiles-daemon')"));
        else if (enabled.Contains(Tlp))
            order.Add(T("TLP'yi bırakacaksanız 'sudo systemctl disable --now tlp'"));
        else if (enabled.Contains(Ppd))
            order.Add(T("power-profiles-daemon'u bırakacaksanız 'sudo systemctl mask --now power-profiles-daemon'"));
        // Joins the pieces of advice with semicolons into one sentence that ends with a reboot
        // step.
        return L.T($"Birini seçin: {string.Join("; ", order)}. Sonra yeniden başlatın.");
    }
}
