/*
 * Turns `udisksctl dump` text into DriveSmart records in a single pass over its lines. An
 * unindented line starts a new object, and only objects under the drives path are read. Flush
 * emits the pending drive and then resets every per-drive local, so it runs before each new object
 * and once more after the loop. Section headers set the current section, which limits which
 * section Model, Size, ConnectionBus and SmartEnabled are taken from; the other Smart keys are
 * accepted in any section.
 */
using System.Globalization;

namespace Vallevan.Linux.Native;

/// <summary>Parses the recursive `udisksctl dump` used to *enumerate* SMART-capable drives —
/// the YAML-ish format udisks prints: a top-level object path (`/org/freedesktop/UDisks2/
/// drives/Y:`), sections (`  org.freedesktop.UDisks2.Drive:`), `    Key: value` lines. We
/// read the summary scalars (Drive.Model/Size/ConnectionBus, .Drive.Ata.SmartEnabled,
/// .NVMe.Controller.CriticalWarning); the concrete attribute tables (AtaSmartAttributes /
/// NvmeSmartHealthInformationLog) come from `SmartGetAttributes`, wired at the consumer.</summary>
public static class UdisksSmart
{
    public static IReadOnlyList<DriveSmart> Parse(string dump)
    {
        var result = new List<DriveSmart>();
        string? model = null, path = null, bus = null;
        long size = 0;
        bool? failing = null; double? temp = null;
        long? hours = null, bad = null; int? used = null;
        string? warning = null;
        bool isNvme = false, ataEnabled = false;
        bool inDrive = false;
        string section = "";

        void Flush()
        {
            // A drive with a model is kept only if it has some health figure or a positive size,
            // so a model-only entry with Size 0 is dropped.
            if (inDrive && model != null && (failing.HasValue || used.HasValue || temp.HasValue || size > 0))
                result.Add(new DriveSmart(model, size, isNvme, failing, temp, hours, bad, used, warning)
                { ObjectPath = path, AtaSmartEnabled = ataEnabled, ConnectionBus = string.IsNullOrWhiteSpace(bus) ? null : bus });
            model = null; path = null; bus = null; size = 0; failing = null; temp = null; hours = null;
            bad = null; used = null; warning = null; isNvme = false; ataEnabled = false; inDrive = false; section = "";
        }

        foreach (var raw in dump.Split('\n'))
        {
            if (raw.Length == 0) continue;
            if (raw[0] != ' ')                               // top-level (unindented) object path ends a drive
            {
                Flush();
                inDrive = raw.StartsWith("/org/freedesktop/UDisks2/drives/", StringComparison.Ordinal);
                if (inDrive) path = raw.Trim().TrimEnd(':');
                continue;
            }
            if (!inDrive) continue;
            var line = raw.Trim();
            // A header has no inner spaces and is indented less than four spaces, which separates
            // it from four-space `Key: value` lines that also end in a colon.
            if (line.EndsWith(':') && !line.Contains(' ') && !raw.StartsWith("    ", StringComparison.Ordinal))
            { section = line.TrimEnd(':'); if (section.EndsWith("NVMe.Controller", StringComparison.Ordinal)) isNvme = true; continue; }
            var colon = line.IndexOf(':');
            // Skips lines with no colon and lines that begin with one, since neither has a key.
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            var val = line[(colon + 1)..].Trim();
            switch (key)
            {
                case "Model" when section.EndsWith(".Drive", StringComparison.Ordinal): model = val; break;
                // If parsing fails, size stays 0.
                case "Size" when section.EndsWith(".Drive", StringComparison.Ordinal): long.TryParse(val, out size); break;
                case "ConnectionBus" when section.EndsWith(".Drive", StringComparison.Ordinal): bus = val; break;
                case "SmartEnabled" when section.EndsWith(".Drive.Ata", StringComparison.Ordinal): ataEnabled = val == "true"; break;
                case "SmartFailing": failing = val == "true"; break;
                case "SmartNumBadSectors" when long.TryParse(val, out var b): bad = b; break;
                // Integer division truncates, so 7199 seconds gives 1 hour; when both keys appear,
                // the later line wins.
                case "SmartPowerOnSeconds" when long.TryParse(val, out var s): hours = s / 3600; break;
                case "SmartPowerOnHours" when long.TryParse(val, out var h): hours = h; break;
                // The value is read as Kelvin and converted to Celsius, so 313.15 becomes 40.0;
                // zero or negative readings are ignored.
                case "SmartTemperature" when double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out var t) && t > 0:
                    temp = Math.Round(t - 273.15, 1); break;
                case "SmartPercentUsed" when int.TryParse(val, out var pu): used = pu; break;
                // An empty value becomes null so that HasSmart does not treat it as a reported
                // warning.
                case "SmartCriticalWarning": warning = val.Length == 0 ? null : val; break;
            }
        }
        Flush();
        return result;
    }
}
