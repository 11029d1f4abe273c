using System.Text.Json.Serialization;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// Vallevan'ęn <b>kendi yaptęđę</b> bir kurulumun izi. Windows bunu tutmaz: <see cref="InstalledProgram.InstallDate"/>
/// tutar ama <i>kim tarafęndan</i> kurulduđunu yazmaz.
/// </summary>
public sealed record InstallLog
{
    /// <summary>
    /// Format version of the stored record. New records start at 1.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>Dosya adęyla aynę; kayędęn kimliđi.</summary>
    public required string Id { get; init; }

    /// <summary>Kurulumu Vallevan'a ilettiren dosya.</summary>
    public required string Installer { get; init; }

    public DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// LoadAll sorts logs by this value.
    /// </summary>
    public DateTimeOffset FinishedAt { get; init; }

    /// <summary>
    /// Bu kurulumla eklenmiř programlar. Genelde bir tane; bir kurulum birden çok ˙rün kurabilir
    /// (ˆrn. ana uygulama + WebView). Boţ olabilir: kurulum çalęřtę ama ortaya bir ˙rün çękarmadę.
    /// </summary>
    public List<LoggedProgram> Programs { get; init; } = [];

    /// <summary>Kurulumun Windows'ta bıraktığı ham değişiklikler.</summary>
    public InstallChanges Changes { get; init; } = new();

    public bool Truncated { get; init; }

    /// <summary>Kurulum dosyasęnęn döndürdüđü kod. Bilgi amaçlę.</summary>
    public int? ExitCode { get; init; }

    /// <summary>
    /// The first program is taken as the main one; it is null when the installation produced no
    /// program.
    /// </summary>
    [JsonIgnore] public LoggedProgram? Primary => Programs.FirstOrDefault();

    /// <summary>Bu iz, bu programı kapsıyor mu?</summary>
    public bool Covers(InstalledProgram p) => Programs.Any(l => l.Id.Equals(p.Id, StringComparison.OrdinalIgnoreCase));
}
