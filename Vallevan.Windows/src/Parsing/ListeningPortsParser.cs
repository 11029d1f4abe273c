using System.Text.Json;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// <c>Get-NetTCPConnection -State Listen</c> çıktısını ayrıştırır (Select-Object
/// LocalPort → <c>ConvertTo-Json</c>): dinleyen yerel portlar.
/// </summary>
public static class ListeningPortsParser
{
    /// <summary>
    /// Dinleyen portlar (artan, tekil); tek nesne/dizi/boş fark etmez, geçersiz
    /// olanlar atlanır.
    /// </summary>
    public static IReadOnlyList<int> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<int>();
        }
        using JsonDocument? doc = JsonOutput.Parse(json);
        if (doc is null)
        {
            return Array.Empty<int>();
        }
        // A set, so a port that several addresses listen on is reported once.
        var ports = new HashSet<int>();
        foreach (JsonElement item in JsonOutput.Items(doc.RootElement))
        {
            // Items may yield non-object values; only objects can carry LocalPort.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // Port 0 and values above 65535 are dropped, so a bad or missing field skips the item
            // rather than failing the whole parse.
            if (int.TryParse(JsonOutput.Text(item, "LocalPort"), out int port)
                && port is > 0 and <= 65535)
            {
                ports.Add(port);
            }
        }
        return ports.OrderBy(p => p).ToList();
    }
}
