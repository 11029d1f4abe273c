using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using static Vallevan.Core.Localization.L;

namespace Vallevan.Core.Trends;

/// <summary>
/// The SMART vocabulary the product speaks, shared by the on-demand
/// check (<see cref="SmartScan"/>), the trend recorder and the warnings service so
/// the three agree on what an attribute is called.
/// </summary>
public static class SmartAttributes
{
    /// <summary>
    /// These are the standard ATA SMART attribute ids. The named string constants below are NVMe
    /// fields and the ATA-independent wear figure, used as trend subject names.
    /// </summary>
    public const int Reallocated = 5;
    public const int ReportedUncorrect = 187;
    public const int CommandTimeout = 188;
    public const int PendingSector = 197;
    public const int OfflineUncorrectable = 198;

    public const string MediaErrors = "media_errors";
    public const string PercentageUsed = "percentage_used";
    public const string AvailableSpare = "available_spare";
    public const string SpareThreshold = "spare_threshold";
    public const string CriticalWarning = "critical_warning";
    public const string ReadErrorsUncorrected = "read_errors_uncorrected";
    public const string WriteErrorsUncorrected = "write_errors_uncorrected";
    public const string Wear = "wear";

    /// <summary>
    /// Defect attributes whose appearance, or growth, indicates disk wear.
    /// </summary>
    public static readonly int[] Critical =
        [Reallocated, ReportedUncorrect, CommandTimeout, PendingSector, OfflineUncorrectable];

    /// <summary>
    /// Attributes that are expected to be zero on a healthy drive, so any non-zero
    /// value is worth showing even without a known threshold.
    /// </summary>
    public static readonly int[] WarnIfNonZero =
        [Reallocated, ReportedUncorrect, PendingSector, OfflineUncorrectable];

    /// <summary>
    /// The attribute's own name, which for these short IDs tells the reader more
    /// than the number does.
    /// </summary>
    public static string AtaName(int id) => id switch
    {
        Reallocated => T("yeniden atanan sektör"),
        ReportedUncorrect => T("düzeltilemeyen hata (bildirilen)"),
        CommandTimeout => T("komut zaman aşımı"),
        PendingSector => T("bekleyen sektör"),
        OfflineUncorrectable => T("düzeltilemeyen sektör"),
        _ => T($"öznitelik {id.ToString(CultureInfo.InvariantCulture)}"),
    };

    /// <summary>
    /// The count together with the attribute's name, since a reader of these
    /// reports is not expected to know what an attribute number is.
    /// </summary>
    public static string AtaCount(int id, long count) => id switch
    {
        Reallocated => T($"{count:N0} yeniden atanan sektör"),
        ReportedUncorrect => T($"{count:N0} düzeltilemeyen hata (bildirilen)"),
        CommandTimeout => T($"{count:N0} komut zaman aşımı"),
        PendingSector => T($"{count:N0} bekleyen sektör"),
        OfflineUncorrectable => T($"{count:N0} düzeltilemeyen sektör"),
        _ => $"{count.ToString("N0", L.Culture)} {AtaName(id)}",
    };

    /// <summary>
    /// Folds smartctl's named critical-warning strings into NVMe's bit values.
    /// The raw bits are recorded, not the named booleans, so the conversion
    /// happens here rather than being left to each caller. Unknown names are
    /// ignored: smartctl names only the bits a drive sets.
    /// </summary>
    public static int CriticalWarningBits(IEnumerable<string> names)
    {
        int bits = 0;
        foreach (string name in names)
        {
            // Names are trimmed and lower-cased before matching, so " Spare " and "spare" set the
            // same bit. OR-ing means a repeated name changes nothing, an empty list gives 0, and
            // an unrecognised name adds 0.
            bits |= name.Trim().ToLowerInvariant() switch
            {
                "spare" => NvmeReadings.CriticalWarningSpare,
                "temperature" => NvmeReadings.CriticalWarningTemperature,
                "degraded" => NvmeReadings.CriticalWarningDegraded,
                "readonly" => NvmeReadings.CriticalWarningReadOnly,
                "volatile_mem" => NvmeReadings.CriticalWarningVolatileMemory,
                "pmr_readonly" => NvmeReadings.CriticalWarningPersistentMemoryReadOnly,
                _ => 0,
            };
        }

        return bits;
    }

    /// <summary>
    /// The plain meaning of the raw warning bits, whose numbers are not meant to be
    /// shown. An empty collection is good news: none of them is set.
    /// </summary>
    public static IReadOnlyList<string> DescribeCriticalWarning(int bits)
    {
        List<string> names = [];
        if ((bits & NvmeReadings.CriticalWarningSpare) != 0)
        {
            names.Add(T("yedek alan eşiğin altında"));
        }

        if ((bits & NvmeReadings.CriticalWarningTemperature) != 0)
        {
            names.Add(T("sıcaklık sınırın dışında"));
        }

        if ((bits & NvmeReadings.CriticalWarningDegraded) != 0)
        {
            names.Add(T("güvenilirlik düştü"));
        }

        if ((bits & NvmeReadings.CriticalWarningReadOnly) != 0)
        {
            names.Add(T("disk salt okunur kipe geçti"));
        }

        if ((bits & NvmeReadings.CriticalWarningVolatileMemory) != 0)
        {
            names.Add(T("yedekleme belleği arızalı"));
        }

        if ((bits & NvmeReadings.CriticalWarningPersistentMemoryReadOnly) != 0)
        {
            names.Add(T("kalıcı bellek bölgesi salt okunur"));
        }

        // Set bits that match none of the flags above would otherwise produce an empty list, which
        // reads as good news. The raw value in hex is shown instead; for example, 256 becomes
        // "0x100". "x2" only pads to at least two digits, so 5 would be "0x05".
        if (names.Count == 0 && bits != 0)
        {
            names.Add("0x" + bits.ToString("x2", CultureInfo.InvariantCulture));
        }

        return names;
    }
}
