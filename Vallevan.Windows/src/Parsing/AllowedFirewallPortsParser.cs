using System.Text.Json;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// Parses JSON describing firewall port filters: a single object or an array of objects carrying
/// "Protocol" and "LocalPort". The LocalPort of every entry whose protocol is TCP, Any or not given
/// is returned as reported — a decimal number, a range ("3521-3529"), or a named service. Entries that
/// are not objects or have no LocalPort are skipped. Empty input or output that cannot be parsed yields
/// an empty list.
/// </summary>
public static class AllowedFirewallPortsParser
{
	public static IReadOnlyList<string> Parse(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return Array.Empty<string>();
		}
		using var document = JsonOutput.Parse(json);
		if (document is null)
		{
			return Array.Empty<string>();
		}
		var ports = new List<string>();
		// Items yields the root itself when it is a single object and each element when it is an
		// array.
		foreach (var element in JsonOutput.Items(document.RootElement))
		{
			if (element.ValueKind != JsonValueKind.Object)
			{
				continue;
			}
			var protocol = JsonOutput.Text(element, "Protocol");
			// A missing protocol counts as allowed, so entries with only LocalPort still
			// contribute.
			if (protocol.Length > 0 &&
				!protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase) &&
				!protocol.Equals("Any", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			var port = JsonOutput.Text(element, "LocalPort");
			if (port.Length > 0)
			{
				// Kept as text because ranges and service names cannot be parsed as a single
				// integer.
				ports.Add(port);
			}
		}
		return ports;
	}
}
