/*
 * Turns the JSON text printed by one security-script run into a SecurityExtras record. Parse
 * checks that the root is an object, picks out the Mp, DeviceGuard and Tpm sections through
 * Object, and converts each field with small converters (Bool, Int, Long, Ints, BitLocker). These
 * converters return null rather than throwing when a value is absent or of an unexpected kind.
 * Numbers and booleans are accepted either as native JSON values or as strings.
 */
using System.Globalization;
using System.Text.Json;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parses the single JSON object the security/patch-health script prints
/// into a platform-neutral SecurityExtras.
/// </summary>
public static class SecurityExtrasParser
{
    /// <returns>
    /// null only if the text is not a JSON object; key fields default to null
    /// individually when absent or mistyped (older builds lack Ppl/Tpm/BitLocker).
    /// </returns>
    public static SecurityExtras? Parse(string text)
    {
        // The document is disposed when Parse returns, so every value is converted to plain .NET
        // types before the record is built; no JsonElement may escape this method.
        using var doc = JsonOutput.Parse(text);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var root = doc.RootElement;
        var mp = Object(JsonOutput.Property(root, "Mp"));
        var deviceGuard = Object(JsonOutput.Property(root, "DeviceGuard"));
        // A missing section makes every field read from it null, which is why each field below
        // tests its section first.
        var tpm = Object(JsonOutput.Property(root, "Tpm"));

        // TpmSpecVersion treats an empty SpecVersion string the same as an absent one and yields
        // null.
        return new SecurityExtras
        {
            PuaProtection = mp is { } m ? Int(JsonOutput.Property(m, "Pua")) : null,
            ControlledFolderAccess = mp is { } c ? Int(JsonOutput.Property(c, "Cfa")) : null,
            VbsStatus = deviceGuard is { } d ? Int(JsonOutput.Property(d, "Vbs")) : null,
            SecurityServicesRunning = deviceGuard is { } r
                ? Ints(JsonOutput.Property(r, "Running"))
                : null,
            SecurityServicesConfigured = deviceGuard is { } cfg
                ? Ints(JsonOutput.Property(cfg, "Configured"))
                : null,
            LsaPplSinceBoot = Bool(JsonOutput.Property(root, "LsaPpl")),
            BitLocker = BitLocker(Object(JsonOutput.Property(root, "BitLocker"))),
            DbHasWindowsUefiCa2023 = Bool(JsonOutput.Property(root, "Db2023")),
            KekHas2023 = Bool(JsonOutput.Property(root, "Kek2023")),
            TpmPresent = tpm is { } t ? Bool(JsonOutput.Property(t, "Present")) : null,
            TpmSpecVersion = tpm is { } s ? JsonOutput.Text(s, "SpecVersion") is { Length: > 0 } spec ? spec : null : null,
            MemoryBytes = Long(JsonOutput.Property(root, "MemoryBytes")),
            SystemDiskBytes = Long(JsonOutput.Property(root, "SystemDiskBytes")),
            EsuLicensed = Bool(JsonOutput.Property(root, "Esu")),
        };
    }

    private static BitLockerVolumeInfo? BitLocker(JsonElement? e)
    {
        if (e is not { } b)
        {
            return null;
        }
        var volume = JsonOutput.Text(b, "VolumeStatus");
        var protection = JsonOutput.Text(b, "ProtectionStatus");
        // With both status strings empty there is no usable volume record, so the whole BitLocker
        // field becomes null instead of an empty info object.
        if (volume.Length == 0 && protection.Length == 0)
        {
            return null;
        }
        var protectors = new List<BitLockerProtector>();
        if (JsonOutput.Property(b, "Protectors") is { } ps)
        {
            foreach (var p in JsonOutput.Items(ps))
            {
                var type = JsonOutput.Text(p, "Type");
                // A protector without a Type is dropped, while a missing Id is kept as whatever
                // Text returns.
                if (type.Length > 0)
                {
                    protectors.Add(new BitLockerProtector(JsonOutput.Text(p, "Id"), type));
                }
            }
        }
        var ep = JsonOutput.Property(b, "EncryptionPercentage");
        // Only a JSON number counts here; a percentage given as a string stays null, unlike the
        // Int and Long converters.
        var encryption = ep is { ValueKind: JsonValueKind.Number } n ? (double?)n.GetDouble() : null;
        return new BitLockerVolumeInfo(volume, protection, encryption, protectors);
    }

    /// <summary>
    /// Also accepts an array whose first element is an object, so [{"Pua":1}] is read as {"Pua":1};
    /// an empty array or an array of non-objects gives null.
    /// </summary>
    private static JsonElement? Object(JsonElement? e) =>
        e is { ValueKind: JsonValueKind.Object } o ? o :
        e is { ValueKind: JsonValueKind.Array } a && a.GetArrayLength() > 0 && a[0].ValueKind == JsonValueKind.Object ? a[0] : (JsonElement?)null;

    /// <summary>
    /// Accepts true/false, strings that bool.TryParse reads without regard to case, and Int32
    /// numbers where any nonzero value is true, e.g. 2 gives true; fractional numbers give null.
    /// </summary>
    private static bool? Bool(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when bool.TryParse(e.Value.GetString(), out var b) => b,
        JsonValueKind.Number when e.Value.TryGetInt32(out var n) => n != 0,
        _ => null,
    };

    /// <summary>PowerShell's ConvertTo-Json sometimes renders numbers as strings; accept both.</summary>
    private static int? Int(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.Number when e.Value.TryGetInt32(out var n) => n,
        JsonValueKind.String when int.TryParse(e.Value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    /// <summary>
    /// A number that TryGetInt64 rejects, such as 1.6, is read as a double and rounded to 2;
    /// Math.Round rounds halves to even, so 2.5 gives 2. String values must be plain integers.
    /// </summary>
    private static long? Long(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.Number => e.Value.TryGetInt64(out var n) ? n : (long)Math.Round(e.Value.GetDouble()),
        JsonValueKind.String when long.TryParse(e.Value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    /// <returns>
    /// null only when the property itself is absent or of another kind; a lone
    /// number (a single-element array unrolled by ConvertTo-Json) is a
    /// one-element list, non-null elements only.
    /// </returns>
    private static IReadOnlyList<int>? Ints(JsonElement? e) => e switch
    {
        null => null,
        { ValueKind: JsonValueKind.Null } => [],
        { ValueKind: JsonValueKind.Number } n => Int(n) is { } one ? new[] { one } : Array.Empty<int>(),
        { ValueKind: JsonValueKind.Array } a => a.EnumerateArray().Select(x => Int(x)).Where(x => x is not null).Select(x => x!.Value).ToList(),
        _ => null,
    };
}
