/*
 * Builds a hardware inventory report in two forms from one source. Sections turns a
 * HardwareInventory into nine ordered InventorySections, one builder per hardware area, optionally
 * adding disk, volume and battery trend lines from a TrendHistory. ToText renders those same
 * sections as indented plain text, and SplitColumns spreads them over two columns by weight. Every
 * builder fills a RowList, which drops null or blank values, and ends in Section, which drops
 * items with neither rows nor title and notes that are empty. Missing data therefore disappears or
 * becomes a section note; no placeholder value is shown.
 */
using System.Linq;
using System.Text;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Hardware;

/// <summary>
/// The hardware screens' report. Two structures, which otherwise drift
/// apart:
///
/// <list type="bullet">
/// <item><see cref="Sections"/> — the facts of the inventory, in section
///   form. The Donanım tab renders exactly these, in two columns;
///   downstream consumes them as well.</item>
/// <item><see cref="ToText"/> — the same sections as copyable plain text,
///   for tickets and backups ("copyable text is a product feature").</item>
/// </list>
///
/// The field set is SPEC's §Donanım Bilgileri, plus what the RAM populate
/// decision names: "modülleri üretici, boyut (GB), tür (DDR4/5), hız (MHz)
/// ve voltaj" — voltage is read but not displayed.
///
/// The Turkish copy accompanying the report is kept here, already routed
/// through the <c>L.T</c> scaffold so an en-US pack can replace it without
/// touching the report.
/// </summary>
public static class HardwareReport
{
    /// <summary>The note carried above the inventory.</summary>
    public static string PrivacyNote => L.T(
        "Bu bilgiler yalnızca bu bilgisayarda okunur ve gösterilir; hiçbir yere gönderilmez. " +
        "Seri numaraları okunmaz, MAC adreslerinin yalnızca son iki baytı gösterilir.");

    // ---- The sections --------------------------------------------------------

    /// <summary>
    /// The inventory as ordered sections. Items without rows or a title are
    /// omitted — there are no fake values; the gap is recorded under the
    /// section's own notes instead.
    /// </summary>
    public static IReadOnlyList<InventorySection> Sections(
        HardwareInventory inv,
        DateTimeOffset? now = null,
        Vallevan.Core.Trends.TrendHistory? trends = null)
    {
        // A caller can pass a fixed clock so that relative dates and trend lookups are repeatable.
        // Otherwise the current time is used, and its local calendar date drives the per-volume
        // fill trends.
        var t = now ?? DateTimeOffset.Now;
        var today = DateOnly.FromDateTime(t.LocalDateTime);
        // The array order is the display order of the sections in both the columns and the plain
        // text.
        return new[]
        {
            Os(inv.Os, t),
            Cpu(inv.Cpu),
            Memory(inv.Memory),
            Gpus(inv.Gpus),
            Board(inv.Board),
            Disks(inv.Disks, trends, today),
            Network(inv.NetworkAdapters),
            Batteries(inv.Batteries, trends),
            Displays(inv.Displays),
        };
    }

    /// <summary>
    /// Split the inventory sections into two columns of similar total
    /// weight. Each section goes to the column that is currently lighter;
    /// the original order is kept within each column.
    /// </summary>
    public static (IReadOnlyList<InventorySection> Left, IReadOnlyList<InventorySection> Right) SplitColumns(
        IReadOnlyList<InventorySection> sections)
    {
        var left = new List<InventorySection>();
        var right = new List<InventorySection>();
        // l and r are the running weight totals of the two columns.
        var l = 0;
        var r = 0;
        foreach (var s in sections)
        {
            // Ties go left. Example with weights 3, 2, 2, 1: first section to left (l=3); 0<3 puts
            // the second right (r=2); 3>2 puts the third right (r=4); 3<=4 puts the fourth left
            // (l=4). Left holds 1 and 4, right holds 2 and 3.
            if (l <= r) { left.Add(s); l += s.Weight; }
            else { right.Add(s); r += s.Weight; }
        }
        return (left, right);
    }

    // ---- Plain text ----------------------------------------------------------

    /// <summary>The inventory as copyable plain text.</summary>
    public static string ToText(
        HardwareInventory inv,
        DateTimeOffset? now = null,
        Vallevan.Core.Trends.TrendHistory? trends = null)
    {
        var sb = new StringBuilder();
        // The header shows the inventory's own read time, not the now argument.
        sb.AppendLine(L.T($"Vallevan — Sistem bilgisi ({inv.ReadAt.ToLocalTime():dd.MM.yyyy HH:mm})"));
        sb.AppendLine(PrivacyNote);
        // The same now and trends are passed through, so the text matches what Sections produces
        // for the screen.
        foreach (var section in Sections(inv, now, trends))
        {
            sb.AppendLine();
            sb.Append("== ").Append(section.Title).AppendLine(" ==");
            foreach (var item in section.Items)
            {
                // Rows under an untitled item sit at two spaces; under a titled item the title
                // takes two spaces and its rows four.
                var indent = "  ";
                if (item.HasTitle)
                {
                    sb.Append("  ").AppendLine(item.Title);
                    indent = "    ";
                }
                foreach (var row in item.Rows)
                    sb.Append(indent).Append(row.Label).Append(": ").AppendLine(row.Value);
            }
            // Section notes, such as "could not be read" messages, follow the items in
            // parentheses.
            foreach (var n in section.Notes)
                sb.Append("  (").Append(n).AppendLine(")");
        }
        // Inventory-level notes get a blank line and a "! " prefix, and only when at least one
        // exists.
        if (inv.Notes.Count > 0)
        {
            sb.AppendLine();
            foreach (var n in inv.Notes) sb.Append("! ").AppendLine(n);
        }
        return sb.ToString();
    }

    // ---- Section: operating system -------------------------------------------

    private static InventorySection Os(OsInfo os, DateTimeOffset now)
    {
        // Any value here that is null or blank produces no row.
        var rows = new RowList();
        rows.Add(L.T("Ad"), os.Name);
        rows.Add(L.T("Sürüm"), os.Version);
        rows.Add(L.C("işletim sistemi", "Çekirdek"), os.Kernel);
        rows.Add(L.T("Mimari"), os.Architecture);
        rows.Add(L.T("Bilgisayar adı"), os.Hostname);
        // The install date is shown with a relative age computed against the report's clock, not
        // the machine's clock.
        if (os.InstalledAt is { } installed)
            rows.Add(L.C("donanım", "Kurulum"),
                $"{HardwareText.Date(installed)} ({Util.TimeFormatter.Relative(installed, now)})");
        if (os.Uptime is { } uptime) rows.Add(L.T("Açık kalma süresi"), Util.TimeFormatter.Duration(uptime));
        // Firmware modes other than UEFI and BIOS map to null, so the row is dropped.
        rows.Add(L.T("Önyükleme"), os.Firmware switch
        {
            FirmwareMode.Uefi => "UEFI",
            FirmwareMode.Bios => L.T("BIOS (eski tip)"),
            _ => null,
        });
        rows.Add(L.T("Güvenli Önyükleme"), os.SecureBoot switch
        {
            true => L.T("Açık"),
            false => L.T("Kapalı"),
            null => os.Firmware == FirmwareMode.Bios ? L.T("Yok (BIOS kipinde çalışmaz)") : null,
        });
        // If every row was dropped, the untitled item is filtered out in Section, leaving only the
        // note.
        return Section("os", L.T("İşletim sistemi"),
            new[] { new InventoryItem(null, rows) },
            rows.Count == 0 ? L.T("İşletim sistemi bilgisi okunamadı.") : null);
    }

    // ---- Section: CPU --------------------------------------------------------

    private static InventorySection Cpu(CpuInfo? cpu)
    {
        // With no CPU data, the section keeps its title but has no items, only the note.
        if (cpu is null)
            return Section("cpu", L.T("İşlemci"), Array.Empty<InventoryItem>(),
                L.T("İşlemci bilgisi okunamadı."));

        var rows = new RowList();
        rows.Add(L.T("Üretici"), cpu.Vendor);
        // Cores and threads combine into one "c / t" row when both are known; otherwise whichever
        // is present gets its own row.
        if (cpu.Cores is { } c && cpu.Threads is { } t) rows.Add(L.T("Çekirdek / iş parçacığı"), $"{c} / {t}");
        else if (cpu.Cores is { } c2) rows.Add(L.C("işlemci", "Çekirdek"), c2.ToString(L.Culture));
        else if (cpu.Threads is { } t2) rows.Add(L.T("İş parçacığı"), t2.ToString(L.Culture));
        // The socket count is shown only for multi-socket systems.
        if (cpu.Sockets is { } s && s > 1) rows.Add(L.T("Soket"), s.ToString(L.Culture));
        if (cpu.BaseMHz is { } b && b > 0) rows.Add(L.T("Temel hız"), HardwareText.Clock(b));
        // The maximum clock is skipped when it equals the base clock, so the same speed is not
        // listed twice.
        if (cpu.MaxMHz is { } m && m > 0 && m != cpu.BaseMHz) rows.Add(L.T("En yüksek hız"), HardwareText.Clock(m));
        rows.Add(L.T("Mimari"), cpu.Architecture);
        // Only present cache levels are joined, e.g. L2 "1 MB" and L3 null gives "L2 1 MB". With
        // neither present the empty string is dropped by RowList.
        var cache = string.Join(" · ", new[] { ("L2", cpu.L2Cache), ("L3", cpu.L3Cache) }
            .Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => $"{x.Item1} {x.Item2}"));
        rows.Add(L.T("Önbellek"), cache);
        rows.Add(L.T("Sanallaştırma"), cpu.Virtualization);
        // Virtual-machine detection: shown only when a hypervisor was reported.
        if (cpu.Hypervisor is { } hv)
            rows.Add(L.T("Sanal makine"), L.T($"Evet — bu sistem {hv} üzerinde çalışıyor"));

        // The item title falls back to the section title so the item is never untitled.
        var model = string.IsNullOrEmpty(cpu.Model) ? L.T("İşlemci") : cpu.Model!;
        return Section("cpu", L.T("İşlemci"), new[] { new InventoryItem(model, rows) });
    }

    // ---- Section: memory -----------------------------------------------------

    private static InventorySection Memory(MemoryInfo mem)
    {
        var items = new List<InventoryItem>();
        var system = new RowList();
        if (mem.TotalBytes > 0) system.Add(L.T("Toplam"), Util.SizeFormatter.Format(mem.TotalBytes));
        // The used share is the used bytes divided by the total bytes.
        if (mem.UsedBytes is { } used)
            system.Add(L.T("Kullanılan"), $"{Util.SizeFormatter.Format(used)} ({Util.SizeFormatter.Percent((double)used / mem.TotalBytes)})");
        // With module data the row reads as filled over total slots, e.g. "2 / 4"; otherwise only
        // the slot count is shown.
        if (mem.Slots is { } slots && slots > 0)
            system.Add(L.T("Yuvalar"), mem.Modules.Count > 0
                ? L.T($"{mem.Modules.Count} / {mem.Slots} dolu")
                : slots.ToString(L.Culture));
        // The system-wide item is added only if it has at least one row.
        if (system.Count > 0) items.Add(new InventoryItem(null, system));

        for (var i = 0; i < mem.Modules.Count; i++)
        {
            var m = mem.Modules[i];
            var rows = new RowList();
            rows.Add(L.T("Boyut"), m.SizeBytes > 0 ? Util.SizeFormatter.Format(m.SizeBytes) : null);
            rows.Add(L.T("Tür"), m.Type);
            if (m.SpeedMTs is { } sp && sp > 0) rows.Add(L.T("Hız"), $"{m.SpeedMTs} MT/s");
            rows.Add(L.T("Üretici"), m.Manufacturer);
            rows.Add(L.T("Parça no"), m.PartNumber);
            // A module without a slot name is titled by its 1-based position, so the first unnamed
            // module becomes number 1.
            items.Add(new InventoryItem(m.Slot ?? L.T($"Modül {i + 1}"), rows));
        }

        // The inventory's own module note is passed through together with the "could not be read"
        // note; Section discards whichever is null or empty.
        return Section("memory", L.T("Bellek"), items, mem.ModulesNote,
            items.Count == 0 ? L.T("Bellek bilgisi okunamadı.") : null);
    }

    // ---- Section: GPU --------------------------------------------------------

    private static InventorySection Gpus(IReadOnlyList<GpuInfo> gpus)
    {
        // The title switches to the plural form only when there is more than one GPU.
        var items = gpus.Select(Gpu).ToList();
        return Section("gpu", gpus.Count > 1 ? L.T("Ekran kartları") : L.T("Ekran kartı"), items,
            items.Count == 0 ? L.T("Ekran kartı bulunamadı.") : null);
    }

    /// <summary>
    /// A GPU with a null name and no rows is removed later by Section.
    /// </summary>
    private static InventoryItem Gpu(GpuInfo g)
    {
        var rows = new RowList();
        rows.Add(L.T("Üretici"), g.Vendor);
        rows.Add(L.T("Sürücü"), g.Driver);
        rows.Add(L.T("Sürücü sürümü"), g.DriverVersion);
        rows.Add(L.T("Sürücü tarihi"), g.DriverDate);
        if (g.VramBytes is { } v && v > 0) rows.Add(L.T("Bellek (VRAM)"), Util.SizeFormatter.Format(v));
        rows.Add(L.T("Şu anki görüntü"), g.CurrentMode);
        return new InventoryItem(g.Name, rows);
    }

    // ---- Section: board / firmware -------------------------------------------

    private static InventorySection Board(BoardInfo? board)
    {
        // A null board and a board with every field empty both end in an empty section with the
        // note.
        var rows = new RowList();
        if (board is not null)
        {
            rows.Add(L.T("Sistem"), Join(HardwareText.ShortVendor(board.SystemVendor), board.SystemModel));
            var m = Join(HardwareText.ShortVendor(board.BoardVendor), board.BoardModel);
            // The board version is appended in parentheses only when the board text exists and the
            // version is not null.
            rows.Add(L.T("Anakart"), m is null ? null
                : board.BoardVersion is null ? m : L.T($"{m} (sürüm {board.BoardVersion})"));
            rows.Add(L.T("Kasa türü"), board.Chassis);
            rows.Add("BIOS/UEFI", board.BiosVendor);
            rows.Add(L.T("BIOS sürümü"), board.BiosVersion);
            rows.Add(L.T("BIOS tarihi"), board.BiosDate);
        }
        return Section("board", L.T("Anakart ve BIOS/UEFI"),
            rows.Count == 0 ? Array.Empty<InventoryItem>() : new[] { new InventoryItem(null, rows) },
            rows.Count == 0 ? L.T("Anakart bilgisi okunamadı.") : null);
    }

    // ---- Section: disks ------------------------------------------------------

    private static InventorySection Disks(
        IReadOnlyList<DiskInfo> disks,
        Vallevan.Core.Trends.TrendHistory? trends,
        DateOnly today)
    {
        // Each disk becomes one item titled by model, or by device when the model is empty.
        var items = disks.Select(d =>
        {
            var rows = new RowList();
            rows.Add(L.T("Aygıt"), d.Device);
            if (d.SizeBytes > 0) rows.Add(L.T("Boyut"), Util.SizeFormatter.Format(d.SizeBytes));
            rows.Add(L.T("Tür"), KindLabel(d.Kind));
            rows.Add(L.C("disk", "Bağlantı"), d.Bus);
            rows.Add(L.T("Sağlık"), d.Health);

            // The SMART monitoring line, when trend history exists.
            if (trends is not null)
                rows.Add(L.T("SMART izleme"),
                    Vallevan.Core.Trends.TrendReport.DiskLine(
                        trends, Vallevan.Core.Trends.TrendMetrics.DiskKey(d.Model, d.SizeBytes)));

            // Partitions become rows on the disk's item, labelled by partition name. The value
            // joins size, file system, quoted label and mount point, e.g. "100 GB · NTFS · C:\\";
            // with none of these, the generic word is used.
            foreach (var p in d.Partitions)
            {
                var bits = new List<string>();
                if (p.SizeBytes > 0) bits.Add(Util.SizeFormatter.Format(p.SizeBytes));
                if (!string.IsNullOrEmpty(p.FileSystem)) bits.Add(p.FileSystem!);
                if (!string.IsNullOrEmpty(p.Label)) bits.Add($"\"{p.Label}\"");
                if (!string.IsNullOrEmpty(p.MountPoint)) bits.Add(p.MountPoint!);
                rows.Add(p.Name, bits.Count > 0 ? string.Join(" · ", bits) : L.T("bölüm"));

                // The fill trend of the volume.
                if (trends is not null)
                {
                    // Volume trends are keyed by mount point, falling back to the partition name.
                    // Partitions with neither get no trend row.
                    var mount = p.MountPoint ?? p.Name;
                    if (!string.IsNullOrEmpty(mount))
                    {
                        var volume = Vallevan.Core.Trends.TrendMetrics.VolumeSubject(mount);
                        rows.Add(L.T($"Doluluk eğilimi ({volume})"),
                            Vallevan.Core.Trends.TrendReport.VolumeLine(trends, volume, today));
                    }
                }
            }
            return new InventoryItem(string.IsNullOrEmpty(d.Model) ? d.Device : d.Model, rows);
        }).ToList();
        return Section("disks", L.T("Diskler"), items, items.Count == 0 ? L.T("Disk bulunamadı.") : null);
    }

    /// <summary>
    /// Kinds not listed fall back to plain "Disk".
    /// </summary>
    public static string KindLabel(DiskKind kind) => kind switch
    {
        DiskKind.Nvme => "NVMe SSD",
        DiskKind.Ssd => "SSD",
        DiskKind.Hdd => L.T("Sabit disk (HDD)"),
        DiskKind.Usb => "USB disk",
        DiskKind.Virtual => L.T("Sanal disk"),
        _ => "Disk",
    };

    // ---- Section: network adapters -------------------------------------------

    private static InventorySection Network(IReadOnlyList<NetworkAdapterInfo> adapters)
    {
        var items = adapters.Select(a =>
        {
            var rows = new RowList();
            // The adapter name gets its own row only when a description is present, because
            // otherwise the name is already the item title.
            if (a.Description is not null) rows.Add(L.T("Bağlantı adı"), a.Name);
            rows.Add(L.T("Tür"), a.Wireless ? L.T("Kablosuz (Wi-Fi)") : L.T("Kablolu"));
            // An unknown connection state drops the row instead of guessing.
            rows.Add(L.T("Durum"), a.Connected is { } c ? (c ? L.T("Bağlı") : L.T("Bağlı değil")) : null);
            if (a.IPv4.Count > 0) rows.Add("IPv4", string.Join(", ", a.IPv4));
            rows.Add("MAC", a.MacMasked);
            if (a.SpeedBitsPerSecond is { } s && s > 0) rows.Add(L.T("Bağlantı hızı"), HardwareText.LinkSpeed(s));
            return new InventoryItem(a.Description ?? a.Name, rows);
        }).ToList();
        // The physical-adapters-only note is passed unconditionally, so it appears even when
        // adapters are listed.
        return Section("network", L.T("Ağ bağdaştırıcıları"), items, items.Count == 0
                ? L.T("Fiziksel ağ bağdaştırıcısı bulunamadı.") : null,
            L.T("Yalnızca fiziksel bağdaştırıcılar; sanal olanlar (köprü, Docker, VPN) listelenmez."));
    }

    // ---- Section: batteries --------------------------------------------------

    private static InventorySection Batteries(
        IReadOnlyList<BatteryInfo> batteries,
        Vallevan.Core.Trends.TrendHistory? trends)
    {
        // The index i feeds the positional fallback for trend lookup below.
        var items = batteries.Select((b, i) =>
        {
            var rows = new RowList();
            rows.Add(L.T("Üretici"), b.Manufacturer);
            rows.Add(L.T("Teknoloji"), b.Technology);
            // Design and full capacity are formatted by Capacity in the battery's own unit.
            if (b.DesignCapacity is { } dc && dc > 0) rows.Add(L.T("Tasarım kapasitesi"), Capacity(dc, b.CapacityUnit));
            if (b.FullCapacity is { } fc && fc > 0) rows.Add(L.T("Tam dolu kapasite"), Capacity(fc, b.CapacityUnit));
            if (b.HealthPercent is { } h) rows.Add(L.T("Sağlık"), L.T($"%{h} (yıpranma %{b.WearPercent})"));
            if (b.CycleCount is { } cc && cc > 0) rows.Add(L.T("Şarj döngüsü"), cc.ToString("N0", L.Culture));
            // Charge percent and status are joined with " · ". If both are missing the empty
            // string is dropped.
            rows.Add(L.T("Şarj"), string.Join(" · ",
                    new[] { b.ChargePercent is { } p ? L.Percent(p.ToString(L.Culture)) : null, b.Status }
                        .Where(x => !string.IsNullOrEmpty(x))));
            if (b.ChargeLimitPercent is { } limit)
                rows.Add(L.T("Şarj sınırı"), limit < 100 ? L.T($"%{limit}'de durur") : L.T("yok (%100'e kadar dolar)"));

            // The capacity trend, looked up by name, then by position.
            var battery = trends is null
                ? null
                : (Vallevan.Core.Trends.TrendReport.Battery(trends, b.Name)
                   ?? Vallevan.Core.Trends.TrendReport.Battery(trends, "Pil " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Without trends, or when neither the name nor the 1-based "Pil N" key matches, no
            // trend row is added.
            if (battery is not null)
                rows.Add(L.T("Kapasite eğilimi"), Vallevan.Core.Trends.TrendAnalysis.BatteryText(battery));

            InventoryItem item = new(b.Model ?? b.Name, rows);

            // A sparkline needs at least two health points; with fewer, both the sparkline and its
            // caption stay null.
            item.Sparkline = battery?.Health is { Count: >= 2 } hp ? hp.Select(p => p.Value).ToList() : null;
            // The caption spans the first to the last health day and gives the sample count.
            item.SparklineCaption = battery?.Health is { Count: >= 2 } hq
                ? L.T($"Pil sağlığı (%), {hq[0].Day:dd.MM} – {hq[^1].Day:dd.MM.yyyy} · {hq.Count} ölçüm")
                : null;
            return item;
        }).ToList();
        return Section("battery", L.T("Pil"), items, items.Count == 0 ? L.T("Bu bilgisayarda pil yok.") : null);
    }

    // ---- Section: displays ---------------------------------------------------

    private static InventorySection Displays(IReadOnlyList<DisplayInfo> displays)
    {
        var items = displays.Select(d =>
        {
            var rows = new RowList();
            // The connector is shown only when it differs from the display name, which is already
            // the item title.
            if (d.Connector is not null && d.Connector != d.Name) rows.Add(L.C("ekran", "Bağlantı"), d.Connector);
            // Resolution needs both dimensions positive; native mode adds a marker.
            if (d.Width is > 0 && d.Height is > 0)
                rows.Add(L.T("Çözünürlük"), d.IsNativeMode ? L.T($"{d.Width} × {d.Height} (yerel)") : $"{d.Width} × {d.Height}");
            // The null-forgiving Value is safe here because the pattern already proved RefreshHz
            // is positive.
            if (d.RefreshHz is > 0) rows.Add(L.T("Yenileme hızı"), Hz(d.RefreshHz!.Value));
            if (d.DiagonalInches is > 0) rows.Add(L.T("Boyut"), L.T($"{d.DiagonalInches!.Value:0.#} inç"));
            return new InventoryItem(d.Name, rows);
        }).ToList();
        return Section("displays", L.T("Ekranlar"), items, items.Count == 0 ? L.T("Bağlı ekran bulunamadı.") : null);
    }

    /// <summary>
    /// Rounds to two decimals and trims trailing zeros: 59.94 stays 59.94 Hz, 60.0 becomes 60 Hz.
    /// </summary>
    public static string Hz(double hz)
        => Math.Round(hz, 2).ToString("0.##", L.Culture) + " Hz";

    /// <summary>
    /// Values in mWh are divided by 1000 with one decimal, e.g. 45600 becomes 45.6 Wh. Other units
    /// keep the raw value with digit grouping and the unit name.
    /// </summary>
    private static string Capacity(long value, string unit)
        => unit == "mWh"
            ? (value / 1000.0).ToString("0.#", L.Culture) + " Wh"   // mWh → Wh
            : value.ToString("N0", L.Culture) + " " + unit;

    /// <summary>
    /// With one side null, the other is returned. The vendor is dropped when the model already
    /// starts with the vendor's first word, case-insensitively: "Dell Inc." with "Dell XPS 13"
    /// gives "Dell XPS 13", not "Dell Inc. Dell XPS 13".
    /// </summary>
    private static string? Join(string? a, string? b)
        => a is null ? b : b is null ? a : b.StartsWith(a.Split(' ')[0], StringComparison.OrdinalIgnoreCase) ? b : $"{a} {b}";

    /// <summary>
    /// Every builder funnels through here. Items with neither rows nor a title are removed, and the
    /// params array lets callers pass null notes, which are filtered out.
    /// </summary>
    private static InventorySection Section(string key, string title,
                                            IReadOnlyList<InventoryItem> items,
                                            params string?[] notes)
        => new(key, title,
               items.Where(i => i.Rows.Count > 0 || i.HasTitle).ToList(),
               notes.Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList());

    /// <summary>A row list that drops empty rows as it is built.</summary>
    private sealed class RowList : List<InventoryRow>
    {
        /// <summary>
        /// This overload takes a label and a raw value and does not replace the base Add. Null,
        /// empty and whitespace-only values add nothing; other values are trimmed. Labels are not
        /// checked.
        /// </summary>
        public void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) Add(new InventoryRow(label, value.Trim()));
        }
    }
}
