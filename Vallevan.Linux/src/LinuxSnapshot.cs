/*
 * Selects a snapshot tool, runs it with elevation and turns its outcome into a SnapshotResult.
 * ReadProbe gathers installation and config facts from the file system into a LinuxSnapshotProbe.
 * LinuxSnapshotRules decides from those facts alone, so the choice logic can be tested without a
 * real system. LinuxSnapshotService ties the two together: it caches the chosen tool in _tool,
 * which also drives its Name, and hands the tool's command to the privileged runner under a fixed
 * timeout.
 */
using System.Text.Json;
using Vallevan.Core.Journal;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Linux;

/// <summary>
/// Anlık görüntü aracını seçmek için sistemden okunan bilgiler: Timeshift ve Snapper
/// kurulu mu, yapılandırma dosyalarının içeriği ne.
/// </summary>
public sealed record LinuxSnapshotProbe(
    bool TimeshiftInstalled, string? TimeshiftConfig,
    bool SnapperInstalled, bool SnapperRootConfig,
    string? SnapperSysconfig = null);

public static class LinuxSnapshotRules
{
    public const string TimeshiftConfigFile = "/etc/timeshift/timeshift.json";
    public const string TimeshiftLegacyConfigFile = "/etc/timeshift.json";
    public const string SnapperRootConfigFile = "/etc/snapper/configs/root";
    /// <summary>
    /// Used both as the privileged run's limit and in the timeout message, so the reported minutes
    /// match the enforced limit.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Timeshift ancak yapılandırmasında bir yedek aygıtı (<c>backup_device_uuid</c>)
    /// seçilmişse kullanılabilir sayılır.
    /// </summary>
    public static bool TimeshiftConfigured(string? json)
    {
        // Blank input, malformed JSON, a non-object root or an empty or non-string uuid all give
        // false; for example {"backup_device_uuid": ""} is not configured.
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
                { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("backup_device_uuid", out var uuid)
                && uuid.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(uuid.GetString());
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// İlk <c>SNAPPER_CONFIGS=</c> satırında <c>root</c> yapılandırmasının adı geçiyor mu.
    /// </summary>
    public static bool SnapperConfigsIncludeRoot(string? sysconfig)
    {
        // A null sysconfig is treated as empty and gives false. Only the first SNAPPER_CONFIGS
        // line is examined: surrounding quotes are stripped and the value is split on spaces, so
        // SNAPPER_CONFIGS="home root" gives true.
        foreach (var line in (sysconfig ?? "").Split('\n'))
        {
            var l = line.Trim();
            if (!l.StartsWith("SNAPPER_CONFIGS=", StringComparison.Ordinal)) continue;
            var degerler = l["SNAPPER_CONFIGS=".Length..].Trim().Trim('"', '\'')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return degerler.Contains("root", StringComparer.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Önce yapılandırılmış Timeshift, ardından root yapılandırması olan Snapper seçilir;
    /// ikisi de yoksa araç yoktur.
    /// </summary>
    public static LinuxSnapshotTool Choose(LinuxSnapshotProbe p)
    {
        if (p.TimeshiftInstalled && TimeshiftConfigured(p.TimeshiftConfig)) return LinuxSnapshotTool.Timeshift;
        // Snapper qualifies through either the root config file or a sysconfig listing root.
        if (p.SnapperInstalled &&
            (p.SnapperRootConfig || SnapperConfigsIncludeRoot(p.SnapperSysconfig)))
            return LinuxSnapshotTool.Snapper;
        return LinuxSnapshotTool.None;
    }

    /// <summary>
    /// None has no command and throws, so callers must rule it out first, as CreateAsync does.
    /// </summary>
    public static (string File, string[] Args) CommandFor(LinuxSnapshotTool tool) => tool switch
    {
        LinuxSnapshotTool.Timeshift => ("timeshift", SnapshotCommands.TimeshiftArgs),
        LinuxSnapshotTool.Snapper => ("snapper", SnapshotCommands.SnapperArgs),
        _ => throw new ArgumentOutOfRangeException(nameof(tool))
    };

    /// <summary>
    /// Every value other than Snapper, including None, is named Timeshift.
    /// </summary>
    public static string NameOf(LinuxSnapshotTool tool) =>
        tool == LinuxSnapshotTool.Snapper ? "Snapper" : "Timeshift";

    public static SnapshotResult Interpret(LinuxSnapshotTool tool, CommandResult r)
    {
        var ad = NameOf(tool);

        // Zaman aşımı önce gelmelidir: süreç öldürüldüğü için çıkış kodu anlamsızdır.
        if (r.TimedOut)
            return SnapshotResult.Failed(T($"{ad} {Timeout.TotalMinutes:0} dakikada bitmedi; beklenmedi,"
                + $" değişiklikler yine uygulandı. Yarım kalan anlık görüntüyü {ad}'ta denetleyin."));

        if (r.Success) return SnapshotResult.Created(T($"{ad} anlık görüntüsü oluşturuldu (\"{SnapshotCommands.Comment}\")."));

        // A permission refusal requires both exit code 126 or 127 and a matching stderr message;
        // any other failure is reported with the command's error summary.
        var denied = r.ExitCode is 126 or 127 && PermissionDenied(r.StdErr);
        if (denied) return SnapshotResult.Skipped(T("Yetki verilmediği için anlık görüntü alınmadı."));

        return SnapshotResult.Failed(T($"{ad} anlık görüntü oluşturamadı: {r.ErrorSummary}"));
    }

    /// <summary>
    /// The messages are checked both as written and through T, so a localised refusal message is
    /// also recognised.
    /// </summary>
    private static bool PermissionDenied(string stdErr) =>
        stdErr.Contains("iptal", StringComparison.OrdinalIgnoreCase)
        || stdErr.Contains("Yetki verilmedi", StringComparison.Ordinal)
        || PermissionDeniedMessages.Any(m => stdErr.Contains(T(m), StringComparison.Ordinal));

    private static readonly string[] PermissionDeniedMessages = [ "Yetki verilmedi.", "Yetki isteği iptal edildi." ];
}

/// <summary>
/// Bakımdan önce Timeshift ya da Snapper ile yetkili bir anlık görüntü alır. Araç
/// kurulu ya da yapılandırılmış değilse adım atlanır.
/// </summary>
public sealed class LinuxSnapshotService(IPrivilegedRunner privileged,
    Func<LinuxSnapshotProbe>? probe = null) : ISnapshotService
{
    /// <summary>
    /// The probe is injectable; by default it reads the real system through ReadProbe.
    /// </summary>
    private readonly Func<LinuxSnapshotProbe> _probe = probe ?? ReadProbe;
    /// <summary>
    /// Starts as None and is set by IsAvailableAsync or CreateAsync; until then Name shows the
    /// generic label.
    /// </summary>
    private LinuxSnapshotTool _tool;

    public string Name => _tool == LinuxSnapshotTool.None
        ? T("Anlık görüntü")
        : LinuxSnapshotRules.NameOf(_tool);

    public bool OnlyForElevatedChanges => true;

    public Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        // Each call re-probes and overwrites the cached tool; availability also requires the
        // privileged runner.
        _tool = LinuxSnapshotRules.Choose(_probe());
        return Task.FromResult(_tool != LinuxSnapshotTool.None && privileged.IsAvailable);
    }

    public async Task<SnapshotResult> CreateAsync(CancellationToken ct)
    {
        // If IsAvailableAsync was not called, or found nothing, the tool is chosen now, and a
        // still-missing tool skips the step instead of failing.
        if (_tool == LinuxSnapshotTool.None) _tool = LinuxSnapshotRules.Choose(_probe());
        if (_tool == LinuxSnapshotTool.None)
            return SnapshotResult.Skipped(T("Timeshift ya da Snapper yapılandırılmamış."));

        var (dosya, arguman) = LinuxSnapshotRules.CommandFor(_tool);
        var r = await privileged.RunAsync(dosya, arguman, ct, LinuxSnapshotRules.Timeout).ConfigureAwait(false);
        return LinuxSnapshotRules.Interpret(_tool, r);
    }

    /// <summary>
    /// A tool counts as installed if CommandRunner.IsAvailable reports it or its binary exists in
    /// /usr/bin; each config is read from the primary path, falling back to the second path.
    /// </summary>
    public static LinuxSnapshotProbe ReadProbe() => new(
        TimeshiftInstalled: CommandRunner.IsAvailable("timeshift") || File.Exists("/usr/bin/timeshift"),
        TimeshiftConfig: ProcFs.ReadText(LinuxSnapshotRules.TimeshiftConfigFile)
            ?? ProcFs.ReadText(LinuxSnapshotRules.TimeshiftLegacyConfigFile),
        SnapperInstalled: CommandRunner.IsAvailable("snapper") || File.Exists("/usr/bin/snapper"),
        SnapperRootConfig: File.Exists(LinuxSnapshotRules.SnapperRootConfigFile),
        SnapperSysconfig: ProcFs.ReadText("/etc/default/snapper")
            ?? ProcFs.ReadText("/etc/sysconfig/snapper"));
}
