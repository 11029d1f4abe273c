using System.Globalization;
using System.Text.RegularExpressions;
using Vallevan.Core;
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Evidence about this computer for the Windows 11 requirements Microsoft publishes: a TPM 2.0, UEFI boot, at least 4 GB of memory and a
/// system disk of the required size, plus a processor from the published supported list. Every field is null when Windows would not say — never a guess.
/// </summary>
public sealed record UpgradeProbe(
    bool? TpmPresent = null,
    string? TpmSpecVersion = null,
    bool? Uefi = null,
    long? MemoryBytes = null,
    long? SystemDiskBytes = null,
    string? CpuName = null);

/// <summary>
/// What a probe says, split the way the panel shows it: <see cref="Blockers"/> are things seen and not met; <see cref="Unknown"/> are things
/// Windows did not report. A machine with an empty <see cref="Unknown"/> <em>provably</em> meets the published requirements — which is what
/// justifies a single green light there and nowhere else.
/// </summary>
public sealed record UpgradeVerdict(IReadOnlyList<string> Blockers, IReadOnlyList<string> Unknown)
{
    /// <summary>
    /// This is true only when nothing is blocked and nothing was unreported. An all-null probe
    /// therefore fails through Unknown, not through Blockers.
    /// </summary>
    public bool CanUpgrade => Blockers.Count == 0 && Unknown.Count == 0;
}

/// <summary>
/// Windows 11 hardware readiness: TPM 2.0, UEFI boot, 4 GB of memory, the system disk size and a supported processor.
/// </summary>
public static class Windows11Readiness
{
    /// <summary>Windows 11 installs' minimum memory: 4 GB.</summary>
    public const long MinMemoryBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>Threshold for the 64 GB system disk requirement: 60 GB in decimal bytes.</summary>
    public const long MinDiskBytes = 60L * 1000 * 1000 * 1000;

    /// <summary>Evaluates a probe: a TPM below 2.0, Legacy boot, too little memory or disk and an unsupported processor are blockers; whatever was not reported is unknown.</summary>
    public static UpgradeVerdict Evaluate(UpgradeProbe p)
    {
        var blockers = new List<string>();
        var unknown = new List<string>();

        // TPM: present and version 2.0 or later is the requirement.
        switch (TpmMajor(p))
        {
            // Order matters: the 0 and "int major" cases must come after ">= 2". A null result
            // matches none of the int patterns and falls to default, so it is counted as unknown.
            case >= 2: break;
            case 0: blockers.Add(L.T("TPM 2.0 bulunamadı (yoksa ya da UEFI ayarlarında kapalıysa Windows 11 kurulmaz; çoğu işlemcide fTPM / PTT olarak açılabilir)")); break;
            // Any major of 1 lands here. The label is the first comma field of TpmSpecVersion,
            // matching what TpmMajor parsed.
            case int major: blockers.Add(L.T($"TPM {p.TpmSpecVersion?.Split(',')[0].Trim()} var; Windows 11 TPM 2.0 ister")); break;
            default: unknown.Add("TPM"); break;
        }

        // UEFI: a Legacy (non-UEFI) boot is a blocker; an unreported boot type is unknown.
        switch (p.Uefi)
        {
            case false: blockers.Add(L.T("Bilgisayar eski BIOS (Legacy) kipinde açılıyor; Windows 11 UEFI ve Güvenli Önyükleme yeteneği ister (disk MBR ise önce GPT'ye dönüştürülmeli)")); break;
            case null: unknown.Add(L.T("önyükleme türü")); break;
        }

        // 4 GB minimum memory.
        switch (p.MemoryBytes)
        {
            // "< MinMemoryBytes" does not match null, so .Value below is safe. A reported size at
            // or above the minimum matches no case and adds nothing.
            case < MinMemoryBytes:
                blockers.Add(L.T($"Bellek {FormatGb(p.MemoryBytes.Value)}; Windows 11 en az 4 GB ister")); break;
            case null: unknown.Add(L.T("bellek")); break;
        }

        // The system disk size.
        switch (p.SystemDiskBytes)
        {
            // The limit is decimal, so a disk sold as 64 GB (64e9 bytes, about 59.6 GiB) still
            // passes. For example, 60e9 bytes is not a blocker, while 59,999,999,999 bytes is.
            case < MinDiskBytes:
                blockers.Add(L.T($"Sistem diski {FormatGb(p.SystemDiskBytes.Value)}; Windows 11 en az 64 GB ister")); break;
            case null: unknown.Add(L.T("sistem diski")); break;
        }

        // Unsupported only comes from a non-blank name, so the null-forgiving Trim below cannot
        // hit null.
        switch (Cpu(p.CpuName))
        {
            case CpuSupport.Unknown: unknown.Add(L.T("işlemci listesi")); break;
            case CpuSupport.Unsupported:
                blockers.Add(L.T($"İşlemci ({p.CpuName!.Trim()}) Microsoft'un Windows 11 için desteklenen işlemci listesinde değil")); break;
        }

        return new UpgradeVerdict(blockers, unknown);
    }

    /// <summary>TPM major version: 0 no TPM, 1, 2+; null when TPM presence or its spec version is not reported.</summary>
    public static int? TpmMajor(UpgradeProbe p)
    {
        if (p.TpmPresent == false)
        {
            return 0;
        }

        if (p.TpmPresent == null)
        {
            return null;   // presence not reported: unknown
        }

        // "2.0, 0, 1.38" gives "2.0", which parses to major 2. A present TPM with an empty or
        // unparsable version gives null, so the TPM is listed as unknown and not treated as
        // missing.
        var first = (p.TpmSpecVersion ?? "").Split(',')[0].Trim();   // the first field of the spec version list
        // Floor means "1.2" gives major 1. Parsing with the invariant culture keeps "2.0" from
        // being read as 20 under a comma-decimal locale.
        return first.Length == 0 || !double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var major)
            ? null
            : (int)Math.Floor(major);
    }

    /// <summary>
    /// A CPU against the supported lists: Intel Core Ultra and Core i by model number, AMD Ryzen by its generation digit; anything not recognised is Unknown.
    /// </summary>
    public static CpuSupport Cpu(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return CpuSupport.Unknown;
        }

        // Intel: generation digit then SKU.
        if (name.Contains("Core(TM) Ultra", StringComparison.OrdinalIgnoreCase) ||
            name.Contains("Core Ultra", StringComparison.OrdinalIgnoreCase))
        {
            return CpuSupport.Supported;
        }

        // The "Core Ultra" check above must run first. Those names are accepted before any
        // i-number parsing.
        if (IntelCore.Match(name) is { Success: true } intel)
        {
            var number = intel.Groups[1].Value;
            var sku = intel.Groups[2].Value.ToUpperInvariant();

            // The regex captures 3 to 5 digits. Only a four-digit number reaches the digit switch,
            // so number[0] is always a digit there.
            return number.Length == 3
                ? CpuSupport.Unsupported             // three-digit model numbers
                : number.Length == 5
                    ? CpuSupport.Supported            // five-digit model numbers
                    : (number[0] - '0') switch
                    {
                        1 or >= 8 => CpuSupport.Supported,
                        7 when number == "7820" && sku == "HQ" || sku.StartsWith('X') => CpuSupport.Unknown,   // 7820HQ and the X parts
                        _ => CpuSupport.Unsupported,
                    };
        }

        // AMD: Ryzen <4-digit> <letters>; Threadripper is a named family.
        if (Ryzen.Match(name) is { Success: true } amd)
        {
            // Group 1 is a single digit, so gen is always 0–9. A zero digit falls to the catch-all
            // and is counted as Unknown, not Unsupported.
            var gen = amd.Groups[1].Value[0] - '0';   // first digit of the model number
            var sku = amd.Groups[3].Value.ToUpperInvariant();
            var threadripper = name.Contains("Threadripper", StringComparison.OrdinalIgnoreCase);
            // Unknown here still keeps CanUpgrade false, but it lists the processor as unverified
            // rather than as a blocker.
            return gen switch
            {
                >= 3 => CpuSupport.Supported,
                2 when sku is not ("G" or "GE" or "U" or "H") && !threadripper => CpuSupport.Supported,
                2 => CpuSupport.Unknown,          // G/GE/U/H parts and Threadripper
                1 when sku == "AF" || threadripper => CpuSupport.Unknown,   // AF parts and Threadripper
                1 => CpuSupport.Unsupported,
                _ => CpuSupport.Unknown,
            };
        }

        // A name that matches neither family, for example an unrecognised brand string, is
        // Unknown. That keeps CanUpgrade false without naming a blocker.
        return CpuSupport.Unknown;   // not recognised
    }

    /// <summary>Decimal gigabytes with at most one decimal.</summary>
    private static string FormatGb(long bytes)
        => L.Number(bytes / 1e9, "0.#") + " GB";

    private static readonly Regex IntelCore = new(@"\bi[3579]-(\d{3,5})([A-Z]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Threadripper names skip the 3/5/7/9 tier digit. The next digit is then read as the
    /// generation, which is why threadripper is checked separately in the switch.
    /// </summary>
    private static readonly Regex Ryzen = new(@"\bRyzen\s+(?:Threadripper\s+|[3579]\s+(?:PRO\s+)?)(\d)(\d{3})([A-Z]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
