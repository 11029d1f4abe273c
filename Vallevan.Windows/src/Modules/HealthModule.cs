/*
 * Scans a Windows machine's disk, volume, system-component, event-log, crash, battery and
 * power-setting health, turns the readings into findings, and runs elevated repairs and actions
 * for them. A scan runs a fixed sequence of read-only probes; most catch their own failures into
 * the shared warnings list, so a failed probe leaves only its own probe field null. The assembled
 * HealthProbe gains trend history when a trend store exists, and is then evaluated by HealthRules;
 * the resulting checks plus storage forecasts become the findings. Defrag and DISM analyses run
 * directly only when the process is already elevated. Otherwise scans reuse raw tool output cached
 * in the config directory for up to seven days. The elevated actions rewrite that cache and the
 * related repairs delete it, so the next scan shows the new state.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using Vallevan.Core.Diagnostics;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Vallevan.Core.Trends;
using Vallevan.Core.Util;
using Vallevan.Windows.Diagnostics;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Sensors;

namespace Vallevan.Windows.Modules;

/// <summary>
/// <c>Sistem Sağlığı</c> modülü. Disk sağlığı, TRIM, parçalanma, zamanlanmış iyileştirme, bileşen
/// deposu, olay günlüğü, mavi ekranlar, pil ve ayarlar okunur; kurallar <see cref="HealthRules"/>
/// içindeki saf fonksiyonlardadır. Onarımlar yükseltilmiş çalışır.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HealthModule : CareModuleBase
{
    /// <summary>
    /// SystemFileRepair gets the same services and carries out the "sfc" and "dism-restore" actions
    /// dispatched in RunActionAsync.
    /// </summary>
    public HealthModule(PlatformServices services, IRegistry registry, KnownFolders folders)
    {
        _services = services;
        _registry = registry;
        _folders = folders;
        _systemFiles = new SystemFileRepair(services);
    }

    /// <summary>
    /// This id is passed to ToFinding and TrendFindings.Forecasts, so every finding produced here
    /// carries it.
    /// </summary>
    public override string Id => "health";
    public override string Name => L.T("Sistem Sağlığı");
    public override string Description => L.T("Disk sağlığı, TRIM, sürücü iyileştirme, bileşen deposu, olay günlüğü hataları ve pil ömrü gibi göstergeleri denetler; güvenli onarımları uygular.");
    public override ModuleCategory Category => ModuleCategory.Protection;
    public override string FixVerb => L.T("Onar");

    /// <summary>Fiziksel diskler ve güvenilirlik sayaçları, JSON olarak.</summary>
    public const string DiskScript =
        "$d = @(Get-PhysicalDisk -ErrorAction Stop | Select-Object DeviceId,FriendlyName,MediaType," +
        "HealthStatus,OperationalStatus,Size); " +
        "$r = @(); " +
        "try { $r = @(Get-PhysicalDisk | Get-StorageReliabilityCounter -ErrorAction Stop | " +
        "Select-Object DeviceId,Temperature,Wear,ReadErrorsTotal,ReadErrorsUncorrected," +
        "WriteErrorsUncorrected,PowerOnHours) } catch { }; " +
        "ConvertTo-Json -InputObject @{ Disks = $d; Reliability = $r } -Depth 4";

    /// <summary>
    /// Harfi olan sabit birimler ve bağlı oldukları fiziksel diskin ortam türü, JSON olarak.
    /// <c>Get-Disk</c>'in <c>Number</c> alanı <c>Get-PhysicalDisk</c>'in <c>DeviceId</c> alanıyla eşleştirilir.
    /// </summary>
    private const string VolumesScript =
        "$out = @(); " +
        "foreach ($v in @(Get-Volume -ErrorAction Stop | Where-Object { $_.DriveLetter -and " +
        "\"$($_.DriveType)\" -eq 'Fixed' })) { " +
        "$mt = ''; " +
        "try { " +
        "$disks = @($v | Get-Partition -ErrorAction Stop | Get-Disk -ErrorAction Stop); " +
        "foreach ($d in $disks) { " +
        "$pd = Get-PhysicalDisk -ErrorAction Stop | Where-Object { \"$($_.DeviceId)\" -eq \"$($d.Number)\" } | Select-Object -First 1; " +
        "if ($pd) { $mt = \"$($pd.MediaType)\" } } } catch { }; " +
        "$out += [pscustomobject]@{ DriveLetter = \"$($v.DriveLetter)\"; Label = \"$($v.FileSystemLabel)\"; " +
        "Size = $v.Size; MediaType = $mt } }; " +
        "ConvertTo-Json -InputObject $out -Depth 2";

    /// <summary>
    /// Both files hold raw tool text, not parsed results, so a cached file is read back through the
    /// same parser as live output.
    /// </summary>
    private const string AnalysisCacheName = "dism-analiz.txt";
    private const string DefragCacheName = "defrag-analiz.txt";

    /// <summary>Önbelleğe alınmış çözümlemenin geçerli sayıldığı en fazla yaş.</summary>
    private static readonly TimeSpan AnalysisCacheMaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// The SystemManufacturer value under this key is handed to ChargeLimitVendors.Detect when
    /// batteries are present.
    /// </summary>
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
    /// <summary>
    /// The wevtutil XPath filter keeps Level 1 or 2 events (critical and error) whose TimeCreated
    /// lies within 86,400,000 ms, that is 24 hours, of now.
    /// </summary>
    private const string EventQuery = "/q:*[System[(Level=1 or Level=2) and TimeCreated[timediff(@SystemTime) <= 86400000]]]";
    /// <summary>
    /// Caps the query through /c: and is also given to the parser as requestedMax, so both sides
    /// agree on the limit.
    /// </summary>
    private const int EventMax = 50;

    private readonly PlatformServices _services;
    private readonly IRegistry _registry;
    private readonly KnownFolders _folders;
    private readonly SystemFileRepair _systemFiles;

    /// <summary>
    /// Both paths are recomputed from ConfigDir on each access, so scans, actions and repairs all
    /// point at the same files.
    /// </summary>
    private string AnalysisCacheFile => Path.Combine(_services.Paths.ConfigDir, AnalysisCacheName);
    private string DefragCacheFile => Path.Combine(_services.Paths.ConfigDir, DefragCacheName);

    /// <summary>
    /// Collects the probe, records trend readings when a trend store exists, and evaluates the
    /// rules. It then appends storage forecasts built from the same volume list and trend history.
    /// </summary>
    protected override async Task<IReadOnlyList<Finding>> ScanCoreAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        HealthProbe probe = await CollectProbeAsync(progress, warnings, ct).ConfigureAwait(false);

        // This volume list is read separately from the probe's PowerShell volume list, and it
        // feeds both trend readings and forecasts.
        IReadOnlyList<VolumeInfo> volumes = WindowsTrendSampler.FixedVolumes();
        HealthTrends? trends = _services.Trends;
        // Without a trend store nothing is recorded, and the forecasts receive whatever History
        // and Today the probe already has.
        if (trends is not null)
        {
            List<TrendReading> readings = [.. TrendFindings.VolumeReadings(volumes)];
            // Disk readings get null when the disk probe failed; in that case no
            // PhysicalDiskReport is rebuilt from the probe.
            readings.AddRange(WindowsTrendReadings.Disks(
                probe.Disks is { } disks ? new PhysicalDiskReport(disks, probe.DiskCounters) : null));
            readings.AddRange(WindowsTrendReadings.Batteries(probe.Batteries));
            trends.Record(readings);
            // Record runs before History() and Today are read. The `with` copy keeps every other
            // probe field unchanged.
            probe = probe with { History = trends.History(), Today = trends.Today };
        }

        // The rules run on the probe after the trend fields are filled in, so trend-based checks
        // can see history.
        IReadOnlyList<HealthCheck> checks = HealthRules.Evaluate(probe);

        progress?.Report(new ScanProgress(L.T("Bitti"), 1));
        var findings = checks.Select(c => c.ToFinding(Id)).ToList();
        findings.AddRange(TrendFindings.Forecasts(
            Id, HealthRules.GroupStorage, volumes, probe.History, probe.Today));
        return findings;
    }

    /// <summary>Salt okunur denetim okumalarının tamamı.</summary>
    private async Task<HealthProbe> CollectProbeAsync(
        IProgress<ScanProgress>? progress, List<string> warnings, CancellationToken ct)
    {
        CommandRunner runner = _services.Commands;
        // Elevation is read once and reused to choose live versus cached defrag and DISM analyses,
        // and it is stored as probe.IsElevated.
        bool elevated = _services.Privileged.IsAlreadyElevated;

        // Progress fractions rise from 0.05 to 0.95 across the probes; the scan reports 1 only
        // after the rules have run.
        progress?.Report(new ScanProgress(L.T("Disk sağlığı"), 0.05));
        PhysicalDiskReport? disks = null;
        try
        {
            // DiskScript stops if Get-PhysicalDisk fails, but a failing reliability-counter query
            // is swallowed inside the script, leaving Reliability empty.
            CommandResult r = await PowerShellRunner.RunAsync(runner, DiskScript, ct, TimeSpan.FromSeconds(90)).ConfigureAwait(false);
            disks = PhysicalDiskParser.Parse(r.StdOut);
            // A null parse means the output held no usable disk data; the scan continues without
            // disks.
            if (disks is null)
            {
                warnings.Add(L.T("Disk sağlığı okunamadı (Get-PhysicalDisk)."));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it ends the whole scan instead of becoming a warning;
            // every probe below follows the same pattern.
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Disk sağlığı okunamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress("TRIM", 0.2));
        // Null stays distinct from false: it means the TRIM state is unknown, not that TRIM is
        // enabled.
        bool? trimDisabled = null;
        try
        {
            CommandResult r = await runner.RunAsync("fsutil.exe", ["behavior", "query", "DisableDeleteNotify"],
                ct, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            // Standard output and error are joined so the parser sees the text whichever stream
            // fsutil wrote it to.
            trimDisabled = FsutilTrimParser.ParseDisabled(r.StdOut + "\n" + r.StdErr);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"TRIM durumu okunamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Birimler"), 0.22));
        // A null list makes DefragArguments fall back to /C, which analyzes every volume instead
        // of named letters.
        IReadOnlyList<FixedVolume>? volumes = null;
        try
        {
            CommandResult r = await PowerShellRunner.RunAsync(runner, VolumesScript, ct,
                TimeSpan.FromSeconds(90)).ConfigureAwait(false);
            volumes = FixedVolumeParser.Parse(r.StdOut);
            if (volumes is null)
            {
                warnings.Add(L.T("Birim listesi okunamadı (Get-Volume)."));
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Birim listesi okunamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Parçalanma (defrag /A)"), 0.25));
        (IReadOnlyList<VolumeAnalysis>? defrag, DateTimeOffset? defragAt) =
            await DefragAnalysisAsync(elevated, volumes, warnings, ct).ConfigureAwait(false);

        progress?.Report(new ScanProgress(L.T("Zamanlanmış iyileştirme"), 0.28));
        DefragSchedule? schedule = null;
        try
        {
            // chcp 65001 switches the console to UTF-8 before schtasks runs, so the verbose LIST
            // output is decoded consistently.
            CommandResult r = await runner.RunAsync("cmd.exe", ["/c",
                    @"chcp 65001 >nul & schtasks /query /tn \Microsoft\Windows\Defrag\ScheduledDefrag /fo LIST /v"],
                ct, TimeSpan.FromSeconds(45)).ConfigureAwait(false);
            schedule = DefragScheduleParser.Parse(r.StdOut);
            // A missing task is not worth a warning; schedule simply stays null. Only other parse
            // failures are reported.
            if (schedule is null && !WindowsScheduler.IsNotFound(r))
            {
                warnings.Add(L.T($"Zamanlanmış iyileştirme görevi okunamadı: {r.ErrorSummary}"));
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Zamanlanmış iyileştirme görevi okunamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Bileşen deposu (DISM)"), 0.3));
        (ComponentStoreAnalysis? store, DateTimeOffset? storeAt) =
            await ComponentStoreAsync(elevated, warnings, ct).ConfigureAwait(false);

        progress?.Report(new ScanProgress(L.T("Olay günlüğü"), 0.7));
        EventLogSummary? events = null;
        try
        {
            // /rd:true returns the newest events first and /f:text gives the plain-text layout
            // that WevtutilTextParser reads.
            CommandResult r = await runner.RunAsync("wevtutil.exe",
                ["qe", "System", EventQuery, $"/c:{EventMax}", "/f:text", "/rd:true"],
                ct, TimeSpan.FromSeconds(45)).ConfigureAwait(false);
            // A failed run is not parsed at all, so its ErrorSummary ends up in the warning below.
            events = r.Success ? WevtutilTextParser.Parse(r.StdOut, requestedMax: EventMax) : null;
            if (events is null)
            {
                warnings.Add(L.T($"Olay günlüğü okunamadı: {r.ErrorSummary}"));
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings.Add(L.T($"Olay günlüğü okunamadı: {ex.Message}"));
        }

        progress?.Report(new ScanProgress(L.T("Mavi ekranlar"), 0.8));
        // The crash-history reader gets the warnings list and reports its own failures there.
        IReadOnlyList<BlueScreenRecord> blueScreens = await WindowsCrashHistory.ReadBlueScreensAsync(
            runner, warnings, ct).ConfigureAwait(false);

        progress?.Report(new ScanProgress(L.T("Pil raporu"), 0.85));
        IReadOnlyList<BatteryHealth>? batteries = await ReadBatteryReportAsync(
            runner, _services.Paths.ConfigDir, warnings, ct).ConfigureAwait(false);
        IReadOnlyList<ChargeTool>? chargeTools = null;
        // The pattern excludes both null and an empty list, so desktops without a battery skip the
        // start-apps query.
        if (batteries is { Count: > 0 })
        {
            // Şarj sınırı araçları yalnızca pil varsa aranır.
            var startApps = await PowerShellRunner.RunAsync(runner, ChargeLimitVendors.StartAppsScript,
                ct, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            chargeTools = ChargeLimitVendors.Detect(
                _registry.GetString(RegistryRoot.LocalMachine, BiosKey, "SystemManufacturer"),
                ChargeLimitVendors.ParseStartApps(startApps.StdOut));
        }

        progress?.Report(new ScanProgress(L.T("Ayarlar"), 0.95));
        // Only 0 and 1 map to a state. A missing value, or any other number such as 2, yields
        // null, meaning unknown.
        bool? fastStartup = _registry.GetInt32(RegistryRoot.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled") switch
        {
            0 => false, 1 => true, _ => null,
        };
        // The same three-way mapping applies to this per-user value.
        bool? storageSense = _registry.GetInt32(RegistryRoot.CurrentUser,
            @"Software\Microsoft\Windows\CurrentVersion\StorageSense\Parameters\StoragePolicy", "01") switch
        {
            0 => false, 1 => true, _ => null,
        };

        // Disks and DiskCounters come from the same report; counters default to an empty list so
        // rules need not check for null.
        return new HealthProbe
        {
            Disks = disks?.Disks,
            DiskCounters = disks?.Counters ?? [],
            TrimDisabled = trimDisabled,
            IsElevated = elevated,
            ComponentStore = store,
            ComponentStoreAnalyzedAt = storeAt,
            HiberfilBytes = HiberfilSize(),
            HiberfilPath = _folders.Hiberfil,
            EventErrors = events,
            Batteries = batteries,
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            FastStartupEnabled = fastStartup,
            StorageSenseEnabled = storageSense,
            Volumes = volumes,
            VolumeAnalyses = defrag,
            VolumesAnalyzedAt = defragAt,
            DefragSchedule = schedule,
            ChargeTools = chargeTools,
            BlueScreens = blueScreens,
        };
    }

    /// <summary>
    /// Parçalanma çözümlemesi: yükseltilmişse <c>defrag /A</c> doğrudan çalıştırılır ve sonuç
    /// önbelleğe yazılır; aksi halde ya da okuma başarısızsa taze önbellek kullanılır.
    /// </summary>
    private async Task<(IReadOnlyList<VolumeAnalysis>? Analyses, DateTimeOffset? CachedAt)>
        DefragAnalysisAsync(bool elevated, IReadOnlyList<FixedVolume>? volumes,
            List<string> warnings, CancellationToken ct)
    {
        // Only an already elevated process runs defrag here. Otherwise the method goes straight to
        // the cache, since no elevation prompt is raised during a scan.
        if (elevated)
        {
            try
            {
                // Five minutes covers analysis of several volumes; on timeout the parsed list is
                // empty and the TimedOut message is chosen below.
                CommandResult r = await _services.Commands.RunAsync("defrag.exe", DefragArguments(volumes),
                    ct, TimeSpan.FromMinutes(5)).ConfigureAwait(false);
                string text = r.StdOut + "\n" + r.StdErr;
                IReadOnlyList<VolumeAnalysis> parsed = DefragAnalysisParser.ParseAll(text);
                if (parsed.Count > 0)
                {
                    // A successful live run refreshes the cache. The null timestamp marks the
                    // result as live rather than cached.
                    TryWriteText(DefragCacheFile, text);
                    return (parsed, null);
                }
                // When nothing parsed, the warning is added and control falls through to the
                // cached analysis.
                warnings.Add(r.TimedOut
                    ? L.T("Parçalanma çözümlemesi 5 dakikada bitmedi.")
                    : L.T($"Parçalanma çözümlemesi okunamadı: {r.ErrorSummary}"));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                warnings.Add(L.T($"defrag çalıştırılamadı: {ex.Message}"));
            }
        }
        return ReadCachedDefrag();
    }

    private static string[] DefragArguments(IReadOnlyList<FixedVolume>? volumes)
    {
        // Example: volumes C and D give ["C:", "D:", "/A", "/U"], while a null or empty list gives
        // ["/C", "/A", "/U"].
        List<string> args = volumes is { Count: > 0 }
            ? volumes.Select(v => v.DriveLetter + ":").ToList()
            : ["/C"];
        args.Add("/A");
        args.Add("/U");
        return args.ToArray();
    }

    private (IReadOnlyList<VolumeAnalysis>? Analyses, DateTimeOffset? CachedAt) ReadCachedDefrag()
    {
        try
        {
            var info = new FileInfo(DefragCacheFile);
            // A missing file, or one last written more than seven days ago, yields no analysis.
            // For example, a file written eight days ago returns (null, null).
            if (!info.Exists || DateTime.UtcNow - info.LastWriteTimeUtc > AnalysisCacheMaxAge)
            {
                return (null, null);
            }
            IReadOnlyList<VolumeAnalysis> analyses = DefragAnalysisParser.ParseAll(ConsoleTextDecoder.ReadFile(info.FullName));
            // The file's UTC write time becomes a local DateTimeOffset, so the rules can show when
            // the cached data was taken.
            return analyses.Count == 0
                ? ((IReadOnlyList<VolumeAnalysis>?)null, (DateTimeOffset?)null)
                : (analyses, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (null, null); }
    }

    /// <summary>
    /// Bileşen deposu çözümlemesi: yükseltilmişse <c>DISM /AnalyzeComponentStore</c> doğrudan
    /// çalıştırılır ve çıktı önbelleğe yazılır; aksi halde ya da okuma başarısızsa taze önbellek kullanılır.
    /// </summary>
    private async Task<(ComponentStoreAnalysis? Analysis, DateTimeOffset? CachedAt)>
        ComponentStoreAsync(bool elevated, List<string> warnings, CancellationToken ct)
    {
        // Mirrors DefragAnalysisAsync: a live run only when elevated, otherwise or on failure the
        // cached text.
        if (elevated)
        {
            try
            {
                // /English keeps the output in the language the parser expects, whatever the
                // system UI language.
                CommandResult r = await _services.Commands.RunAsync("Dism.exe",
                    ["/Online", "/Cleanup-Image", "/AnalyzeComponentStore", "/English"],
                    ct, TimeSpan.FromMinutes(3)).ConfigureAwait(false);
                ComponentStoreAnalysis? parsed = DismComponentStoreParser.Parse(r.StdOut);
                if (parsed is not null)
                {
                    // Only standard output is cached, because that is the text the parser
                    // succeeded on.
                    TryWriteText(AnalysisCacheFile, r.StdOut);
                    return (parsed, null);
                }
                warnings.Add(r.TimedOut
                    ? L.T("DISM çözümlemesi 3 dakikada bitmedi.")
                    : L.T($"DISM çözümlemesi okunamadı: {r.ErrorSummary}"));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                warnings.Add(L.T($"DISM çözümlemesi çalıştırılamadı: {ex.Message}"));
            }
        }

        return ReadCachedAnalysis();
    }

    private (ComponentStoreAnalysis? Analysis, DateTimeOffset? CachedAt) ReadCachedAnalysis()
    {
        try
        {
            var info = new FileInfo(AnalysisCacheFile);
            // The same seven-day age limit as the defrag cache applies.
            if (!info.Exists || DateTime.UtcNow - info.LastWriteTimeUtc > AnalysisCacheMaxAge)
            {
                return (null, null);
            }
            ComponentStoreAnalysis? parsed = DismComponentStoreParser.Parse(ConsoleTextDecoder.ReadFile(info.FullName));
            return parsed is null
                ? ((ComponentStoreAnalysis?)null, (DateTimeOffset?)null)
                : (parsed, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero).ToLocalTime());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (null, null); }
    }

    /// <summary>
    /// Pil raporu: <c>powercfg /batteryreport</c> XML çıktısı yapılandırma klasöründeki geçici bir
    /// dosyaya yazılır, okunup çözümlenir ve dosya silinir.
    /// </summary>
    public static async Task<IReadOnlyList<BatteryHealth>?> ReadBatteryReportAsync(
        CommandRunner commands, string configDir, List<string>? warnings, CancellationToken ct)
    {
        // Uses a fixed file name, so two overlapping calls with the same configDir would share the
        // file.
        string temp = Path.Combine(configDir, "pil-raporu.xml");
        try
        {
            Directory.CreateDirectory(configDir);
            // Removing any leftover file first ensures the existence check below reflects this
            // run's output only.
            TryDelete(temp);
            CommandResult r = await commands.RunAsync("powercfg.exe", ["/batteryreport", "/xml", "/output", temp],
                ct, TimeSpan.FromSeconds(45)).ConfigureAwait(false);
            // A failed command or missing file returns null without a warning; only an unparsable
            // report or an exception is reported.
            if (!r.Success || !File.Exists(temp))
            {
                return null;
            }
            string xml = await File.ReadAllTextAsync(temp, ct).ConfigureAwait(false);
            IReadOnlyList<BatteryHealth>? parsed = BatteryReportParser.Parse(xml);
            if (parsed is null)
            {
                warnings?.Add(L.T("Pil raporu çözümlenemedi."));
            }
            return parsed;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            warnings?.Add(L.T($"Pil raporu alınamadı: {ex.Message}"));
            return null;
        }
        finally
        {
            // The report is removed on every path, including cancellation and parse failure.
            TryDelete(temp);
        }
    }

    /// <summary>
    /// Returns the size of the hibernation file in the root of the system drive, or null when it is
    /// absent or cannot be read.
    /// </summary>
    private long? HiberfilSize()
    {
        // Gizli/sistem dosyası olduğu için öznitelik atlanmadan dizin numaralandırmasıyla aranır.
        var options = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive,
        };
        try
        {
            // Only the drive root is searched, and the case-insensitive match is needed because
            // the file name's case is not guaranteed.
            FileInfo? file = new DirectoryInfo(_folders.SystemDrive)
                .EnumerateFiles("hiberfil.sys", options)
                .FirstOrDefault();
            return file?.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException) { return null; }
    }

    /// <summary>
    /// Only findings whose payload is a HealthCheck with CanFix are repaired; trend findings and
    /// non-fixable checks get the "no repair" outcome.
    /// </summary>
    protected override async Task<FixOutcome> FixOneAsync(Finding finding, CancellationToken ct)
    {
        if (finding.Payload is not HealthCheck check || !check.CanFix)
        {
            return new FixOutcome(finding, false, 0, L.T("Bu denetim için otomatik onarım yok."));
        }

        // Each case runs one elevated command through RunPrivilegedAsync, where a null error
        // string means success.
        switch (check.Fix)
        {
            case HealthFix.EnableTrim:
                string? trimError = await RunPrivilegedAsync("fsutil.exe",
                    ["behavior", "set", "DisableDeleteNotify", "0"], TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
                return trimError is null
                    ? new FixOutcome(finding, true, 0)
                    : new FixOutcome(finding, false, 0, trimError);

            case HealthFix.EnableDefragSchedule:
                string? schedError = await RunPrivilegedAsync("schtasks.exe", [
                    "/Change", "/TN", @"\Microsoft\Windows\Defrag\ScheduledDefrag", "/ENABLE",
                ], TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
                return schedError is null
                    ? new FixOutcome(finding, true, 0)
                    : new FixOutcome(finding, false, 0, schedError);

            case HealthFix.HibernateOff:
                string? hibOffError = await RunPrivilegedAsync("powercfg.exe", ["/h", "off"], TimeSpan.FromMinutes(1), ct).ConfigureAwait(false);
                // Only this repair reports freed bytes up front, taking them from the finding's
                // SizeBytes; the others report 0 or a measured value.
                return hibOffError is null
                    ? new FixOutcome(finding, true, finding.SizeBytes)
                    : new FixOutcome(finding, false, 0, hibOffError);

            // The guard requires a single-letter string. Any other Data leaves the switch and
            // reaches the final "no repair" outcome. Example: "D" runs defrag with "D:" "/O".
            case HealthFix.OptimizeVolume when check.Data is string letter && letter.Length == 1:
                string? defragError = await RunPrivilegedAsync("defrag.exe",
                    [letter + ":", "/O"], TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
                if (defragError is not null)
                {
                    return new FixOutcome(finding, false, 0, defragError);
                }
                // Eski çözümleme artık geçersiz; bir sonraki taramada yenilenir.
                TryDelete(DefragCacheFile);
                return new FixOutcome(finding, true, 0);

            case HealthFix.ComponentCleanup:
                string? cleanError = await RunPrivilegedAsync("Dism.exe",
                    ["/Online", "/Cleanup-Image", "/StartComponentCleanup"],
                    TimeSpan.FromMinutes(30), ct).ConfigureAwait(false);
                if (cleanError is not null)
                {
                    return new FixOutcome(finding, false, 0, cleanError);
                }
                // The stale analysis is removed before measuring; MeasureCleanupGainAsync writes a
                // fresh one if its re-analysis succeeds.
                TryDelete(AnalysisCacheFile);
                long gain = await MeasureCleanupGainAsync(check.Data as ComponentStoreAnalysis, ct).ConfigureAwait(false);
                return new FixOutcome(finding, true, gain);
        }

        // Reached for fix kinds that have no case here, and for an OptimizeVolume check whose Data
        // fails the guard.
        return new FixOutcome(finding, false, 0, L.T("Bu denetim için otomatik onarım yok."));
    }

    /// <summary>Gerçek kazanç: temizlik öncesi/sonrası bileşen deposu boyutu farkı.</summary>
    private async Task<long> MeasureCleanupGainAsync(ComponentStoreAnalysis? before, CancellationToken ct)
    {
        // -1 stands for an unknown previous size, so a missing analysis or a null size both skip
        // measurement.
        long sizeBefore = before?.ActualSizeBytes ?? -1;
        // The re-analysis uses the unprivileged runner, so it can only work when the process
        // itself is already elevated.
        if (sizeBefore < 0 || !_services.Privileged.IsAlreadyElevated)
        {
            // Önceki boyut yoksa ya da yükseltilmiş değilsek ölçüm yapılmaz.
            return 0;
        }
        try
        {
            CommandResult r = await _services.Commands.RunAsync("Dism.exe",
                ["/Online", "/Cleanup-Image", "/AnalyzeComponentStore", "/English"],
                ct, TimeSpan.FromMinutes(3)).ConfigureAwait(false);
            ComponentStoreAnalysis? after = DismComponentStoreParser.Parse(r.StdOut);
            if (after is null)
            {
                return 0;
            }
            TryWriteText(AnalysisCacheFile, r.StdOut);
            // Example: 8 GB before and 6 GB after gives 2 GB. An unreadable after-size falls back
            // to sizeBefore, giving 0, and growth is clamped to 0.
            return Math.Max(0, sizeBefore - (after.ActualSizeBytes ?? sizeBefore));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Any failure here only loses the measurement; the cleanup itself already succeeded,
            // so the repair still reports success.
            return 0;
        }
    }

    /// <summary>
    /// Turns a privileged run into null on success, or into a user-facing message for declined
    /// elevation, timeout, or other failure.
    /// </summary>
    private async Task<string?> RunPrivilegedAsync(string file, string[] args, TimeSpan timeout, CancellationToken ct)
    {
        CommandResult r = await _services.Privileged.RunAsync(file, args, ct, timeout).ConfigureAwait(false);
        if (r.Success)
        {
            return null;
        }
        // A declined elevation prompt is told apart by its exit code, so it gets its own message
        // rather than the raw error.
        if (r.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
        {
            return L.T("Yetki yükseltme iptal edildi.");
        }
        if (r.TimedOut)
        {
            // The minutes are formatted without decimals. For example, a 30-minute timeout on
            // defrag.exe gives "defrag.exe 30 dakikada bitmedi.".
            return L.T($"{file} {timeout.TotalMinutes:0} dakikada bitmedi.");
        }
        return r.ErrorSummary;
    }

    /// <summary>
    /// Findings without a HealthCheck payload are treated as trend findings and get their actions
    /// from TrendFindings.
    /// </summary>
    public override IReadOnlyList<FindingAction> GetActions(Finding finding)
    {
        if (finding.Payload is not HealthCheck check)
        {
            return TrendFindings.Actions(finding);
        }
        // Each HealthAction keeps its id, label and elevation flag, so RunActionAsync can match
        // the id back to the same check.
        return check.ActionList.Select(a => new FindingAction(a.Id, a.Label, false, a.RequiresElevation))
            .ToList();
    }

    public override async Task<ActionResult> RunActionAsync(Finding finding, FindingAction action, CancellationToken ct)
    {
        // Trend actions are tried first for every finding; only when TrendFindings does not handle
        // the action does the payload matter.
        if (TrendFindings.Run(action) is { } trendResult)
        {
            return trendResult;
        }
        if (finding.Payload is not HealthCheck check)
        {
            return ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok."));
        }
        // The id is looked up in this finding's own action list, so an id that belongs to another
        // finding fails here.
        HealthAction? healthAction = check.ActionList.FirstOrDefault(x => x.Id == action.Id);
        if (healthAction is null)
        {
            return ActionResult.Fail(L.T("Bu bulguda böyle bir eylem yok."));
        }
        // An action with an open target only launches it; the id switch below is never reached.
        if (healthAction.OpenTarget is { } openTarget)
        {
            return ShellLauncher.Open(openTarget, null);
        }

        // Ids not listed here fail even if the check declared them.
        return healthAction.Id switch
        {
            "sfc" => await _systemFiles.RunSfcAsync(ct).ConfigureAwait(false),
            "dism-restore" => await _systemFiles.RunDismRestoreHealthAsync(ct).ConfigureAwait(false),
            "dism-analyze" => await AnalyzeComponentStoreElevatedAsync(ct).ConfigureAwait(false),
            "defrag-analyze" => await AnalyzeVolumesElevatedAsync(ct).ConfigureAwait(false),
            _ => ActionResult.Fail(L.T("Bu modülde böyle bir eylem yok.")),
        };
    }

    /// <summary>
    /// <c>DISM /Cleanup-Image /AnalyzeComponentStore</c> yükseltilmiş çalıştırılır; çıktı önbellek
    /// dosyasına yönlendirilir ve oradan okunur, böylece sonraki tarama onu kullanır.
    /// </summary>
    private async Task<ActionResult> AnalyzeComponentStoreElevatedAsync(CancellationToken ct)
    {
        // The old cache is deleted first, so a stale file cannot be read as this run's output if
        // DISM writes nothing.
        string cacheFile = AnalysisCacheFile;
        try
        {
            Directory.CreateDirectory(_services.Paths.ConfigDir);
            TryDelete(cacheFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ActionResult.Fail(L.T($"Çıktı klasörü hazırlanamadı: {ex.Message}"));
        }

        // The elevated cmd redirects DISM's output into the cache file, and the result is read
        // from that file rather than from r.
        CommandResult r = await _services.Privileged.RunAsync("cmd.exe",
            ["/c", "Dism.exe", "/Online", "/Cleanup-Image", "/AnalyzeComponentStore", "/English", ">", cacheFile], ct,
            TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        if (r.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
        {
            return ActionResult.Fail(L.T("Yetki yükseltme iptal edildi."));
        }
        if (r.TimedOut)
        {
            return ActionResult.Fail(L.T("DISM çözümlemesi 5 dakikada bitmedi."));
        }
        // The file is read even when the command reported failure; the parse result decides
        // success, and ErrorSummary only enriches the message.
        string text = ConsoleTextDecoder.ReadFile(cacheFile);
        ComponentStoreAnalysis? parsed = DismComponentStoreParser.Parse(text);
        if (parsed is null)
        {
            return ActionResult.Fail(r.Success
                ? L.T("DISM çözümlemesi okunamadı.")
                : L.T($"DISM çözümlemesi okunamadı ({r.ErrorSummary})."));
        }
        string size = parsed.ActualSizeBytes is { } bytes ? SizeFormatter.Format(bytes) : L.T("boyut okunamadı");
        // rescanSuggested asks for a rescan, because the finding row is rebuilt from the cache
        // only on the next scan.
        return ActionResult.Ok(parsed.CleanupRecommended is true
            ? L.T($"Bileşen deposu {size}; DISM temizlik öneriyor (tahmini kazanç {SizeFormatter.Format(parsed.EstimatedReclaimableBytes)}). Yeniden tarayınca satır güncellenir.")
            : L.T($"Bileşen deposu {size}; DISM temizlik önermiyor. Yeniden tarayınca satır güncellenir."),
            rescanSuggested: true);
    }

    /// <summary>
    /// <c>defrag /A</c> yükseltilmiş çalıştırılır — taramayla aynı harf listesiyle, bkz.
    /// <see cref="DefragArguments"/>; çıktı önbellek dosyasına yönlendirilir.
    /// </summary>
    private async Task<ActionResult> AnalyzeVolumesElevatedAsync(CancellationToken ct)
    {
        string cacheFile = DefragCacheFile;
        try
        {
            Directory.CreateDirectory(_services.Paths.ConfigDir);
            TryDelete(cacheFile);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ActionResult.Fail(L.T($"Çıktı klasörü hazırlanamadı: {ex.Message}"));
        }

        // The volume list is read without elevation, so the same letters as a scan are analyzed.
        IReadOnlyList<FixedVolume>? volumes = null;
        try
        {
            CommandResult list = await PowerShellRunner.RunAsync(_services.Commands, VolumesScript, ct,
                TimeSpan.FromSeconds(90)).ConfigureAwait(false);
            volumes = FixedVolumeParser.Parse(list.StdOut);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Birim listesi alınamazsa tüm birimler (/C) çözümlenir.
        }

        // The argument list is spread inline. Example: ["/c", "defrag", "C:", "D:", "/A", "/U",
        // ">", cacheFile].
        CommandResult r = await _services.Privileged.RunAsync("cmd.exe",
            ["/c", "defrag", .. DefragArguments(volumes), ">", cacheFile], ct,
            TimeSpan.FromMinutes(10)).ConfigureAwait(false);
        if (r.ExitCode == WindowsPrivilegedRunner.ErrorCancelled)
        {
            return ActionResult.Fail(L.T("Yetki yükseltme iptal edildi."));
        }
        if (r.TimedOut)
        {
            return ActionResult.Fail(L.T("Parçalanma çözümlemesi 10 dakikada bitmedi."));
        }
        string text = ConsoleTextDecoder.ReadFile(cacheFile);
        IReadOnlyList<VolumeAnalysis> parsed = DefragAnalysisParser.ParseAll(text);
        if (parsed.Count == 0)
        {
            // An unparsable file is removed so the next scan does not reuse it as cached analysis.
            TryDelete(cacheFile);
            // NeedsElevation is checked on the text first, and that message takes priority over
            // the success or ErrorSummary variants.
            bool needsElevation = DefragAnalysisParser.NeedsElevation(text);
            return ActionResult.Fail(needsElevation
                ? L.T("Parçalanma çözümlemesi okunamadı (yönetici yetkisi alınamadı).")
                : r.Success
                    ? L.T("Parçalanma çözümlemesi okunamadı.")
                    : L.T($"Parçalanma çözümlemesi okunamadı ({r.ErrorSummary})."));
        }
        // Analyses without a drive letter are skipped. A percent such as 3 is printed with
        // invariant culture before L.Percent formats it.
        IEnumerable<string> fragments = parsed.Where(a => a.DriveLetter is not null)
            .Select(a => $"{a.DriveLetter}: {(a.FragmentedPercent is { } p ? L.Percent(p.ToString(CultureInfo.InvariantCulture)) : L.T("oran okunamadı"))}");
        return ActionResult.Ok(L.T($"Parçalanma: {string.Join(", ", fragments)}. Yeniden tarayınca birim satırları güncellenir."), true);
    }

    /// <summary>
    /// Best-effort cache write that creates the directory first; IO and access errors are swallowed
    /// because a missing cache only means no fallback data.
    /// </summary>
    private static void TryWriteText(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* En iyi çaba; önbellek yokluğu zarar vermez */ }
    }

    /// <summary>
    /// Best-effort delete used by both caches and the battery report; IO and access errors are
    /// ignored, and a file that does not exist is simply left alone.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
