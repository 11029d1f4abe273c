/*
 * Reads battery report XML into BatteryHealth records, one per Battery element directly under a
 * Batteries element. Value and Long match child elements by local name, so namespaced reports also
 * match. Missing fields fall back to defaults.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Windows.Sensors;

using System.Xml;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// <c>powercfg /batteryreport</c> XML çıktısını ayrıştırır. <c>Batteries</c>
/// altındaki her <c>Battery</c> öğesi ad alanından bağımsız olarak yerel
/// adıyla aranır. XML boşsa ya da okunamazsa <c>null</c> döner.
/// </summary>
public static class BatteryReportParser
{
    public static IReadOnlyList<BatteryHealth>? Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;

        XDocument doc;
        // Malformed XML returns null like blank input, while a readable report with no batteries
        // gives an empty list.
        try { doc = XDocument.Parse(xml); }
        catch (XmlException) { return null; }

        var results = new List<BatteryHealth>();
        foreach (var e in doc.Descendants().Where(e =>
                     e.Name.LocalName == "Battery" && e.Parent?.Name.LocalName == "Batteries"))
        {
            var id = Value(e, "Id");
            var man = Value(e, "Manufacturer");
            long? cycle = Long(e, "CycleCount");

            // A missing Id gets a fallback numbered from the current count, starting at 1.
            // Capacities default to 0, a negative cycle count becomes null, and counts above
            // int.MaxValue are clamped.
            results.Add(new BatteryHealth(
                string.IsNullOrEmpty(id) ? L.T($"Pil {results.Count + 1}") : id,
                string.IsNullOrEmpty(man) ? null : man,
                Long(e, "DesignCapacity") ?? 0,
                Long(e, "FullChargeCapacity") ?? 0,
                cycle.HasValue && cycle.Value >= 0 ? (int)Math.Min(int.MaxValue, cycle.Value) : null));
        }
        return results;
    }

    private static string Value(XElement parent, string name)
        => parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

    /// <summary>
    /// Only plain invariant-culture integers parse, so "50000" reads but "50,000" gives null.
    /// </summary>
    private static long? Long(XElement parent, string name)
        => long.TryParse(Value(parent, name), System.Globalization.NumberStyles.Integer,
                         System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : null;
}
