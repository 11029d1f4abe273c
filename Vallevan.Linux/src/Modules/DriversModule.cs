/*
 * Scans a Linux system for driver and firmware state by running ubuntu-drivers, lspci, dkms and
 * fwupdmgr, each only when it is on the path, and turns their output into findings grouped by
 * source. Text and JSON output goes through the static parsers below, while dkms lines are read
 * directly and dpkg-query supplies the installed-package set used to judge whether a recommended
 * driver is missing. Only two kinds of finding are fixable: a missing recommended driver, carrying
 * an "autoinstall" Item payload, and a pending firmware update, carrying an "fwupd" payload with
 * its device target. FixOneAsync reads that payload back and runs the matching privileged command.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;

namespace Vallevan.Linux.Modules;

/// <summary>
/// Surfaces unset driver state: recommended proprietary drivers (ubuntu-drivers),
/// GPU driver binding (lspci -k), DKMS module status, and firmware updates (fwupd).
/// </summary>
public sealed class DriversModule : CareModuleBase
{
    /// <summary>
    /// Commands runs the scan's read-only queries; Privileged runs the installs in FixOneAsync.
    /// </summary>
    private readonly PlatformServices _s;

    public DriversModule(PlatformServices services) => _s = services;

    public override string Id => "drivers";
    public override string Name => L.T("Sürücüler ve Aygıt Yazılımı");
    public override string Description => L.T("Dağıtımın önerdiği tescilli sürücüler (ubuntu-drivers), fwupd aygıt yazılımı güncellemeleri, ekran kartı sürücüsü ve dkms durumu.");
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override bool IncludedInQuickCare => false;

    public override string FixVerb => L.T("Kur / Güncelle");

    /// <summary>
    /// The four sections run in sequence, and each is skipped independently when its tool is
    /// absent, so findings come out in the order drivers, GPU, dkms, firmware.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        var items = new List<Finding>();

        // ---------------- Recommended proprietary drivers ----------------
        if (CommandRunner.IsAvailable("ubuntu-drivers"))
        {
            progress?.Report(new ScanProgress("ubuntu-drivers"));
            var list = await _s.Commands.RunAsync("ubuntu-drivers", new[] { "devices" }, ct,
                timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            // Fetched once and shared by every device; when dpkg-query is absent the set is empty,
            // so every recommended driver counts as missing.
            var installed = await InstalledPackagesAsync(ct).ConfigureAwait(false);

            var devices = ParseUbuntuDrivers(list.StdOut);
            foreach (var dev in devices)
            {
                // With no recommended driver, FirstOrDefault yields a default tuple whose Name is
                // null, which the null check on the next lines relies on.
                var recommended = dev.Drivers.FirstOrDefault(d => d.Recommended);
                // Deferred query over all non-builtin drivers (the recommended one included),
                // enumerated again wherever Any is called.
                var otherProprietary = dev.Drivers.Where(d => !d.Builtin);
                var recommendedMissing = recommended.Name != null && !installed.Contains(recommended.Name);
                var title = $"{(dev.Vendor + " " + dev.Model).Trim()}";
                // Example: drivers nvidia-driver-535 (recommended) and a builtin open driver, with
                // no nvidia package installed, gives this fixable finding; if nvidia-driver-525
                // were installed instead, the else branch reports it as already present.
                if (recommendedMissing && !otherProprietary.Any(d => installed.Contains(d.Name)))
                {
                    // The Id is built from the model alone, so two devices with the same model
                    // produce the same Id.
                    items.Add(new Finding
                    {
                        Id = "ubuntu-driver:" + dev.Model,
                        ModuleId = Id,
                        Group = L.T("Tescilli sürücüler"),
                        Title = L.T($"{title}: önerilen sürücü kurulu değil"),
                        Detail = L.T($"Önerilen paket {recommended.Name}. Şu an yerleşik/açık sürücü kullanılıyor; oyun ve CUDA gibi işler için tescilli sürücü gerekebilir. 'ubuntu-drivers autoinstall' ile kurulur, yeniden başlatma ister."),
                        Severity = Severity.Medium,
                        CanFix = true,
                        SelectedByDefault = false,
                        RequiresElevation = true,
                        Payload = new Item("autoinstall"),
                        Items = dev.Drivers.Select(d => d.Name + (d.Recommended ? " " + L.T("(önerilen)") : "") + (d.Builtin ? " " + L.T("(yerleşik)") : "")).ToList(),
                    });
                }
                else
                {
                    // Reached when no driver is recommended, the recommended one is installed, or
                    // some other non-builtin driver is installed.
                    items.Add(new Finding
                    {
                        Id = "ubuntu-driver:" + dev.Model,
                        ModuleId = Id,
                        Group = L.T("Tescilli sürücüler"),
                        Title = L.T($"{title}: sürücü uygun"),
                        Detail = otherProprietary.Any(d => installed.Contains(d.Name))
                            ? L.T($"Kurulu: {string.Join(", ", dev.Drivers.Where(d => installed.Contains(d.Name)).Select(d => d.Name))}")
                            : L.T("Yerleşik sürücü yeterli görülüyor."),
                        CanFix = false,
                        Items = dev.Drivers.Select(d => d.Name).ToList(),
                    });
                }
            }

            // A placeholder is added whenever parsing yields no devices, including when
            // ubuntu-drivers printed nothing.
            if (devices.Count == 0)
            {
                items.Add(new Finding
                {
                    Id = "ubuntu-driver:none",
                    ModuleId = Id,
                    Group = L.T("Tescilli sürücüler"),
                    Title = L.T("Ek sürücü gerektiren aygıt yok"),
                    Detail = L.T("ubuntu-drivers hiçbir aygıt için tescilli sürücü önermiyor."),
                    CanFix = false,
                });
            }
        }

        // ---------------- GPU driver binding (lspci -k) ----------------
        if (CommandRunner.IsAvailable("lspci"))
        {
            progress?.Report(new ScanProgress(L.T("Ekran kartı")));
            var r = await _s.Commands.RunAsync("lspci", new[] { "-k" }, ct).ConfigureAwait(false);
            // A card whose lspci block has no "Kernel driver in use" line comes back with a null
            // driver and is reported as High severity.
            foreach (var (card, driver) in ParseLspciGpus(r.StdOut))
            {
                items.Add(new Finding
                {
                    Id = "gpu:" + card,
                    ModuleId = Id,
                    Group = L.T("Ekran kartı"),
                    Title = card,
                    Detail = driver != null ? L.T($"Kullanılan çekirdek sürücüsü: {driver}") : L.T("Çekirdek sürücüsü yüklenmemiş görünüyor."),
                    Severity = driver == null ? Severity.High : Severity.Info,
                    CanFix = false,
                    ManualSteps = driver == null
                        ? L.T("Ek Sürücüler penceresinden (software-properties-gtk) bir sürücü seçin ya da terminalde 'sudo ubuntu-drivers autoinstall' çalıştırıp yeniden başlatın.")
                        : null,
                });
            }
        }

        // ---------------- DKMS status ----------------
        if (CommandRunner.IsAvailable("dkms"))
        {
            progress?.Report(new ScanProgress("dkms"));
            var r = await _s.Commands.RunAsync("dkms", new[] { "status" }, ct).ConfigureAwait(false);
            // Every status line becomes a finding; it counts as fine when it contains "installed"
            // in any case. Example: "nvidia/535.104.05, 6.5.0-14-generic, x86_64: installed" gives
            // the title "nvidia/535.104.05" and Info severity.
            foreach (var line in r.StdOutLines)
            {
                var ok = line.Contains("installed", StringComparison.OrdinalIgnoreCase);
                items.Add(new Finding
                {
                    Id = "dkms:" + line,
                    ModuleId = Id,
                    Group = L.T("Çekirdek modülleri (dkms)"),
                    Title = line.Split(',')[0].Trim(),
                    Detail = line,
                    Severity = ok ? Severity.Info : Severity.Medium,
                    CanFix = false,
                    ManualSteps = ok ? null : L.T("Terminalde 'sudo dkms autoinstall' ile modülü yeniden derleyin; olmazsa ilgili sürücü paketini yeniden kurun."),
                });
            }
        }

        // ---------------- Firmware updates (fwupd) ----------------
        if (CommandRunner.IsAvailable("fwupdmgr"))
        {
            progress?.Report(new ScanProgress(L.T("Aygıt yazılımı (fwupd)")));
            var r = await _s.Commands.RunAsync("fwupdmgr", new[] { "get-updates", "--json" }, ct, timeout: TimeSpan.FromSeconds(60)).ConfigureAwait(false);
            var updates = ParseFwupdUpdates(r.StdOut);
            foreach (var (name, from, to, device) in updates)
            {
                // The fix target is the fwupd DeviceId when the JSON had one, otherwise the
                // display name.
                items.Add(new Finding
                {
                    Id = "fwupd:" + name,
                    ModuleId = Id,
                    Group = L.T("Aygıt yazılımı"),
                    Title = $"{name}: {from} → {to}",
                    Detail = L.T("fwupd güncellemesi. Dizüstünde fişe takılı olun; işlem sırasında bilgisayarı kapatmayın. Bazı aygıtlar yeniden başlatmada güncellenir."),
                    Severity = Severity.High,
                    CanFix = true,
                    SelectedByDefault = false,
                    RequiresElevation = true,
                    Payload = new Item("fwupd", device ?? name),
                });
            }
            // No updates can mean an up-to-date system or a failed query (including unparsable
            // JSON), so the detail text is picked from r.Success.
            if (updates.Count == 0)
                items.Add(new Finding
                {
                    Id = "fwupd:none",
                    ModuleId = Id,
                    Group = L.T("Aygıt yazılımı"),
                    Title = L.T("Aygıt yazılımı güncel"),
                    Detail = r.Success ? L.T("fwupd bekleyen güncelleme bildirmiyor.") : L.T($"fwupd sorgusu başarısız: {r.ErrorSummary}"),
                    CanFix = false,
                });
        }

        return items;
    }

    /// <summary>
    /// Returns package names whose dpkg status abbreviation starts with "ii" (wanted and
    /// installed); other states such as "rc" are left out. Example: "nvidia-driver-535\tii " adds
    /// nvidia-driver-535.
    /// </summary>
    private async Task<HashSet<string>> InstalledPackagesAsync(CancellationToken ct)
    {
        var installed = new HashSet<string>(StringComparer.Ordinal);
        if (!CommandRunner.IsAvailable("dpkg-query")) return installed;
        var r = await _s.Commands.RunAsync("dpkg-query",
            new[] { "-W", "-f=${Package}\t${db:Status-Abbrev}\n" }, ct).ConfigureAwait(false);
        foreach (var line in r.StdOutLines)
        {
            var parts = line.Split('\t');
            // Lines without exactly one tab are skipped.
            if (parts.Length == 2 && parts[1].Trim().StartsWith("ii", StringComparison.Ordinal))
                installed.Add(parts[0]);
        }
        return installed;
    }

    /// <summary>Parses <c>ubuntu-drivers devices</c>.</summary>
    public static IReadOnlyList<UbuntuDriverDevice> ParseUbuntuDrivers(string output)
    {
        // Output is a series of blocks, each opened by a "==" header line and holding "key :
        // value" lines; fields accumulate until the next header or the end.
        var result = new List<UbuntuDriverDevice>();
        string vendor = "", model = "";
        var drivers = new List<(string Name, bool Recommended, bool Builtin)>();

        // Adds the collected device only when it has a model or at least one driver, then resets
        // the fields for the next block.
        void Flush()
        {
            if (drivers.Count > 0 || model.Length > 0)
                result.Add(new UbuntuDriverDevice(vendor, model, drivers.ToList()));
            vendor = ""; model = ""; drivers.Clear();
        }

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("==", StringComparison.Ordinal)) { Flush(); continue; }
            // Splitting at the first colon keeps any later colons inside the value; lines without
            // a key before a colon are ignored.
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            switch (key)
            {
                case "vendor":
                    vendor = value;
                    break;
                case "model":
                    model = value;
                    break;
                case "driver":
                {
                    // Example: "nvidia-driver-535 - distro non-free recommended" gives the name
                    // nvidia-driver-535, Recommended true and Builtin false; both flags are
                    // substring matches anywhere in the value.
                    var name = value.Split(' ')[0];
                    drivers.Add((name, value.Contains("recommended", StringComparison.Ordinal), value.Contains("builtin", StringComparison.Ordinal)));
                    break;
                }
            }
        }
        // Needed to emit the last block, which no following header line closes.
        Flush();
        return result;
    }

    public sealed record UbuntuDriverDevice(string Vendor, string Model, IReadOnlyList<(string Name, bool Recommended, bool Builtin)> Drivers);

    /// <summary>Parses <c>lspci -k</c>, returning (card name, bound driver or null) per VGA/3D/Display controller.</summary>
    public static IReadOnlyList<(string Name, string? Driver)> ParseLspciGpus(string output)
    {
        var list = new List<(string, string?)>();
        string? current = null;
        string? driver = null;

        // Records the current card with whatever driver was seen, then clears both for the next
        // top-level line.
        void Flush()
        {
            if (current != null) list.Add((current, driver));
            current = null; driver = null;
        }

        foreach (var line in output.Split('\n'))
        {
            if (line.Length == 0) continue;
            // Unindented lines start a new PCI device; indented lines belong to the device above.
            if (!char.IsWhiteSpace(line[0]))
            {
                Flush();
                if (line.Contains("VGA compatible controller", StringComparison.Ordinal) ||
                    line.Contains("3D controller", StringComparison.Ordinal) ||
                    line.Contains("Display controller", StringComparison.Ordinal))
                {
                    // "01:00.0 VGA compatible controller: NVIDIA Corporation ..."
                    var colon = line.IndexOf(": ", StringComparison.Ordinal);
                    // Example: "01:00.0 VGA compatible controller: NVIDIA Corporation GA106" gives
                    // "NVIDIA Corporation GA106"; searching for ": " passes over the colon inside
                    // the bus address.
                    current = colon > 0 ? line[(colon + 2)..].Trim() : line.Trim();
                }
            }
            else if (current != null)
            {
                var t = line.Trim();
                // 21 is the length of the "Kernel driver in use:" prefix.
                if (t.StartsWith("Kernel driver in use:", StringComparison.Ordinal))
                    driver = t[21..].Trim();
            }
        }
        // Emits the last card, which no following top-level line flushes.
        Flush();
        return list;
    }

    /// <summary>Parses <c>fwupdmgr get-updates --json</c>, returns (device name, from version, to version, fwupd device id) per pending device.</summary>
    public static IReadOnlyList<(string Name, string From, string To, string? DeviceId)> ParseFwupdUpdates(string json)
    {
        var list = new List<(string, string, string, string?)>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Output without a Devices property yields an empty list.
            if (!doc.RootElement.TryGetProperty("Devices", out var devices)) return list;
            foreach (var dev in devices.EnumerateArray())
            {
                // Devices with no pending releases are skipped; missing name or version fields
                // become "?".
                if (!dev.TryGetProperty("Releases", out var releases) || releases.GetArrayLength() == 0) continue;
                var name = dev.TryGetProperty("Name", out var n) ? n.GetString() ?? "?" : "?";
                var from = dev.TryGetProperty("Version", out var v) ? v.GetString() ?? "?" : "?";
                // The first entry in Releases is taken as the target version.
                var to = releases[0].TryGetProperty("Version", out var r) ? r.GetString() ?? "?" : "?";
                list.Add((name, from, to, dev.TryGetProperty("DeviceId", out var id) ? id.GetString() : null));
            }
        }
        catch (JsonException)
        {
        }
        return list;
    }

    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        // Only findings built with an Item payload by the scan can be applied.
        if (finding.Payload is not Item it)
            return new FixOutcome(finding, false, 0, L.T("Uygulanacak bir şey yok."));

        CommandResult r;
        switch (it.Kind)
        {
            case "autoinstall":
                // Run through env so DEBIAN_FRONTEND=noninteractive reaches the package tools and
                // they don't prompt; the 45-minute timeout allows for large driver downloads and
                // module builds.
                r = await _s.Privileged.RunAsync("env", new[] { "DEBIAN_FRONTEND=noninteractive", "ubuntu-drivers", "autoinstall" }, ct,
                    timeout: TimeSpan.FromMinutes(45)).ConfigureAwait(false);
                break;
            case "fwupd":
                // Target is always set for "fwupd" payloads by the scan, which makes the
                // null-forgiving operator hold; -y and --no-reboot-check keep fwupdmgr from
                // prompting.
                r = await _s.Privileged.RunAsync("fwupdmgr", new[] { "update", it.Target!, "-y", "--no-reboot-check" }, ct,
                    timeout: TimeSpan.FromMinutes(30)).ConfigureAwait(false);
                break;
            default:
                // An unknown kind is turned into a failed result so it reports like any other
                // failure.
                r = new CommandResult(1, "", L.T("Bilinmeyen iş."), false);
                break;
        }

        // Success or failure comes only from the command result, with its error summary attached
        // on failure.
        return r.Success
            ? new FixOutcome(finding, true, 0)
            : new FixOutcome(finding, false, 0, r.ErrorSummary);
    }

    /// <summary>
    /// Kind picks the fix command; Target holds the fwupd device, and autoinstall leaves it null.
    /// </summary>
    private sealed record Item(string Kind, string? Target = null);
}
