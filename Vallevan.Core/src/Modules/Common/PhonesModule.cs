using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;
using Vallevan.Core.Util;

namespace Vallevan.Core.Modules.Common;

/// <summary>
/// The <b>Paired Phones</b> module: one row per phone that has paired with this PC, with its note (score,
/// storage, battery, last scan, how fresh). It reads the store only — it never connects, so a scan is local
/// and instant. Off unless the user turns the service on.
/// </summary>
public sealed class PhonesModule : CareModuleBase, IReversibleModule
{
    public const string ModuleId = "phones";

    /// <param name="firewall">This platform's firewall, or <c>null</c> when it has none.</param>
    public PhonesModule(PlatformServices services, IPhoneLinkFirewall? firewall)
        : this(services.Paths.ConfigDir, services.Settings, firewall)
    {
    }

    public PhonesModule(string configDir, ISettingsProvider settings, IPhoneLinkFirewall? firewall)
    {
        Store = new PhoneStore(configDir);
        // Link shares this Store instance, so rules it records and rules undo removes live in one
        // place.
        Link = new PhoneLinkService(configDir, settings, Store, firewall);
    }

    public override string Id => ModuleId;
    public override string Name => L.T("Telefonlarım");

    public override string Description => L.T("Eşlediğiniz telefonların sağlık özetleri (puan, depolama, pil, son tarama), yerel ağ üzerinden. İsteğe bağlı ve varsayılan kapalı; hiçbir şey başka yere iletilmez.");

    public override ModuleCategory Category => ModuleCategory.Tools;
    public override bool IncludedInQuickCare => false;
    public override bool SupportsFix => false;

    public PhoneStore Store { get; }

    /// <summary>The service ruleset uses to decide whether to listen and to open the port.</summary>
    public PhoneLinkService Link { get; }

    protected override Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        // A problem reading the store is shown as a warning, not an error, so the phones that did
        // load still list.
        if (Store.LoadNote is { } note)
        {
            warnings.Add(note);
        }

        // Only the store's copy is read, so a scan never reaches a phone; the clock is read once
        // so every row is aged against the same moment.
        return Task.FromResult(ToFindings(Store.Phones, DateTimeOffset.Now));
    }

    /// <summary>One row per paired phone.</summary>
    public static IReadOnlyList<Finding> ToFindings(IReadOnlyList<PairedPhone> phones, DateTimeOffset now)
    {
        List<Finding> findings = new();
        findings.AddRange(phones.Select(p =>
        {
            // A phone that paired but never sent a summary still gets a row, so pairing alone is
            // visible to the user.
            ReceivedSnapshot? latest = p.Latest;
            if (latest is null)
            {
                return new Finding
                {
                    Id = "phone:" + p.Id,
                    ModuleId = ModuleId,
                    Group = L.T("Eşli telefonlar"),
                    Title = L.T($"{p.Name} · henüz özet gelmedi"),
                    Detail = L.T("Telefonda Ayarlar › Bilgisayara gönder › Şimdi gönder."),
                    CanFix = false,
                    SelectedByDefault = false,
                };
            }

            // The first report line is skipped because the title already carries the health line;
            // the rest are trimmed and joined with " · " into one detail.
            string[] details = PhoneReport.Lines(latest.Snapshot, now).Skip(1).Select(l => l.Trim()).ToArray();
            return new Finding
            {
                Id = "phone:" + p.Id,
                ModuleId = ModuleId,
                Group = L.T("Eşli telefonlar"),
                Title = p.Name + " · " + PhoneReport.HealthLine(latest.Snapshot),
                Detail = L.T($"{TimeFormatter.Relative(latest.ReceivedAt, now)} geldi") + " · " + string.Join(" · ", details),
                CanFix = false,
                SelectedByDefault = false,
            };
        }));
        return findings;
    }

    /// <summary>What the journal should record when a phone's first firewall rule was added.</summary>
    public static UndoInfo DescribeRuleAdded(PhoneFirewallRule rule)
    {
        // Only "ufw" rules carry a subnet worth naming; any other kind is described as the Windows
        // rule on the local subnet.
        string target = rule.Kind == "ufw"
            ? L.T($"Telefon bağlantısı için ufw kuralı eklendi ({rule.Subnet} → {rule.Port}/tcp)")
            : L.T($"Telefon bağlantısı için Windows Güvenlik Duvarı kuralı eklendi (yerel alt ağ → {rule.Port}/tcp)");
        // The rule itself is stored as the undo payload, so UndoAsync can hand exactly this rule
        // back to the firewall.
        return UndoInfo.Undoable(rule,
            target, ChangeKind.Network,
            note: L.T("Kural kaldırılır; telefonlar bu bilgisayara bağlanamaz."));
    }

    /// <summary>
    /// Firewall rules are journalled through DescribeRuleAdded, so no applied change of this module
    /// describes its own undo.
    /// </summary>
    public UndoInfo? DescribeUndo(AppliedChange change) => null;

    public async Task<UndoResult> UndoAsync(JournalEntry entry, CancellationToken ct)
    {
        PhoneFirewallRule? rule = entry.UndoAs<PhoneFirewallRule>();
        if (rule is null)
        {
            return UndoResult.Fail(L.T("Geri alma kaydı okunamadı."));
        }

        if (Link.Firewall is null)
        {
            return UndoResult.Fail(L.T("Bu platformda güvenlik duvarı kuralı kaldırılamıyor."));
        }

        // A non-null string is the firewall's failure message; the store keeps the rule until
        // removal succeeds, so a failed undo can be retried.
        string? failure = await Link.Firewall.RemoveRuleAsync(rule, ct).ConfigureAwait(false);
        if (failure is not null)
        {
            return UndoResult.Fail(failure);
        }

        // The store forgets the rule only after the firewall has dropped it, so the two never
        // disagree the other way.
        Store.RemoveFirewallRule(rule);
        return UndoResult.Ok(L.T("Telefon bağlantısının güvenlik duvarı kuralı kaldırıldı."));
    }
}
