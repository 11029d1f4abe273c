using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Migration;

/// <summary>
/// Listedeki bir paket: kaynağı, kimliği ve isteğe bağlı ayrıntıları.
/// </summary>
public sealed class ProgramEntry
{
    /// <summary>
    /// The empty default matches no known source, so PackageNames.IsValid rejects such an entry.
    /// </summary>
    public string Source { get; set; } = "";
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Version { get; set; }

    /// <summary>winget kaynağı (winget/msstore) ya da Flatpak deposu.</summary>
    public string? Origin { get; set; }
    /// <summary>snap kanalı ("latest/stable"); apt/flatpak/winget'te boş.</summary>
    public string? Channel { get; set; }

    /// <summary>snap'in classic (kısıtlamasız) kurulumu.</summary>
    public bool Classic { get; set; }

    /// <summary>
    /// Falls back to Id when Name is null, empty or only whitespace; it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string Label => string.IsNullOrWhiteSpace(Name) ? Id : Name;

    /// <summary>Tekilleştirme anahtarı. winget kimlikleri büyük/küçük harf ayırmadığı
    /// için küçük harfe çevrilir; diğer kaynaklarda kimlik olduğu gibi kalır.</summary>
    [JsonIgnore]
    public string Key => Source + ":" + (Source == ProgramSources.Winget ? Id.ToLowerInvariant() : Id);
}

/// <summary>Paket yöneticisi dışında kurulmuş, elle kurulması gereken program.</summary>
public sealed class ManualProgram
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Vallevan programlar listesi.
/// </summary>
public sealed class ProgramList
{
    /// <summary>
    /// Default values for a new list; a loaded file keeps what it holds.
    /// </summary>
    public const string FormatName = "vallevan-programlar";
    public const int CurrentVersion = 1;

    public const string Linux = "linux";
    public const string Windows = "windows";

    public string Format { get; set; } = FormatName;
    public int Version { get; set; } = CurrentVersion;

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>"linux" ya da "windows"; hangi dağıtımdan geldiği ayrıca duruyor.</summary>
    public string Os { get; set; } = "";
    /// <summary>
    /// OsName is display text only; the planner compares Os and DistroId, never OsName.
    /// </summary>
    public string? OsName { get; set; }
    public string? DistroId { get; set; }
    public string? DistroVersion { get; set; }
    public string? VallevanVersion { get; set; }

    public List<ProgramEntry> Programs { get; set; } = [];
    public List<ManualProgram> Manual { get; set; } = [];

    public List<string> Notes { get; set; } = [];

    /// <summary>
    /// Compares with exact case, so "APT" is not counted as "apt".
    /// </summary>
    public int CountOf(string source) => Programs.Count(p => p.Source == source);
}
