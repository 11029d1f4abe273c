using Vallevan.Core.Hardware;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// Tells the user what their machine is made of —
/// operating system, CPU, memory, GPUs, motherboard, disks, network, battery and screens.
/// One finding per inventory row, grouped the same way the report is, so the dashboard and the list agree.
/// Read-only: there is no fix, and nothing is changed, moved or reported to anyone by reading it.
/// </summary>
public sealed class SystemInfoModule : CareModuleBase
{
    public const string ModuleId = "sysinfo";

    private readonly IHardwareInventoryProvider _provider;

    public SystemInfoModule(IHardwareInventoryProvider provider)
    {
        _provider = provider;
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Sistem Bilgisi");

    public override string Description => L.T("İşletim sistemi, işlemci, bellek, ekran kartı, anakart, diskler, ağ, pil ve ekranların dökümü. Yalnızca okur; hiçbir şey değiştirilmez, hiçbir yere gönderilmez.");
    public override ModuleCategory Category => ModuleCategory.Tools;

    /// <summary>Informational only, so a quick pass leaves it out.</summary>
    public override bool IncludedInQuickCare => false;
    public override bool SupportsFix => false;

    /// <summary>
    /// Reads the inventory, for the window to show in its own page. Kept apart from <see cref="ScanCoreAsync"/>
    /// to mirror the other modules, which expose their data directly instead of through findings alone.
    /// </summary>
    public Task<HardwareInventory> ReadAsync(CancellationToken ct) => _provider.ReadAsync(ct);

    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        progress?.Report(new ScanProgress(L.T("Donanım okunuyor")));
        // Provider notes become warnings so a partly read inventory still lists what it got.
        HardwareInventory inventory = await _provider.ReadAsync(ct).ConfigureAwait(false);
        warnings.AddRange(inventory.Notes);
        return ToFindings(inventory);
    }

    /// <summary>
    /// One finding per row. <paramref name="now"/> only matters for the battery's "remaining" figure; tests
    /// pass a fixed moment instead of reading the clock.
    /// </summary>
    public static IReadOnlyList<Finding> ToFindings(HardwareInventory inv, DateTimeOffset? now = null)
    {
        List<Finding> items = new();
        // now is passed on so battery figures agree with the caller's clock; null leaves the
        // choice to HardwareReport.
        foreach (InventorySection section in HardwareReport.Sections(inv, now))
        {
            for (int i = 0; i < section.Items.Count; i++)
            {
                InventoryItem it = section.Items[i];
                items.Add(new Finding
                {
                    Id = $"{section.Key}:{i}",
                    ModuleId = ModuleId,
                    Group = section.Title,
                    Title = it.Title ?? section.Title,
                    Detail = string.Join(" · ", it.Rows.Select(r => r.Label + ": " + r.Value)),
                    CanFix = false,
                    SelectedByDefault = false,
                });
            }

            // Section notes become their own rows, with ":not:" in the id so they never clash with
            // item ids.
            for (int i = 0; i < section.Notes.Count; i++)
            {
                items.Add(new Finding
                {
                    Id = $"{section.Key}:not:{i}",
                    ModuleId = ModuleId,
                    Group = section.Title,
                    Title = section.Notes[i],
                    CanFix = false,
                    SelectedByDefault = false,
                });
            }
        }

        return items;
    }
}
