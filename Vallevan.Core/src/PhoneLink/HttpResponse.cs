using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.PhoneLink;

/// <summary>One JSON answer of the phone link server; the connection closes after it.</summary>
public sealed record HttpResponse(int Status, string Body)
{
    /// <summary>An error answer the phone can read: a stable key, a message and, for a wrong code, the tries left.</summary>
    public static HttpResponse Error(int status, string key, string message, int? attemptsLeft = null) =>
        new(status, JsonSerializer.Serialize(
            new ErrorBody(PhoneLinkProtocol.Schema, key, message, attemptsLeft), PhoneSnapshotJson.WriteOptions));

    /// <summary>Status line, headers and UTF-8 body as sent over the TLS stream.</summary>
    public byte[] ToBytes()
    {
        byte[] body = Encoding.UTF8.GetBytes(Body);
        string head = $"HTTP/1.1 {Status} {Reason(Status)}\r\n" +
                      "Content-Type: application/json; charset=utf-8\r\n" +
                      $"Content-Length: {body.Length}\r\n" +
                      "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        return [.. Encoding.ASCII.GetBytes(head), .. body];
    }

    private static string Reason(int status) => status switch
    {
        200 => "OK", 400 => "Bad Request", 401 => "Unauthorized", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 409 => "Conflict", 410 => "Gone", 411 => "Length Required",
        413 => "Content Too Large", 415 => "Unsupported Media Type", 429 => "Too Many Requests",
        431 => "Request Header Fields Too Large", 501 => "Not Implemented", 505 => "HTTP Version Not Supported",
        _ => "Error",
    };

    private sealed record ErrorBody(
        [property: JsonPropertyName("schema")] int Schema,
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("attemptsLeft")] int? AttemptsLeft);
}
