/*
 * Defines the JSON shapes sent over the download pipe: a request record and a reply record whose
 * wire keys are set by JsonPropertyName, plus two factories for failure replies.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vallevan.Core.Downloads;

/// <summary>CLI/tarayıcı köprüsü → Vallevan isteği.</summary>
public sealed record DownloadPipeRequest
{
    /// <summary>
    /// Every request field is nullable, so a key missing from the JSON stays null instead of taking
    /// a default.
    /// </summary>
    [JsonPropertyName("tur")] public string? Type { get; init; }
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("dosyaAdi")] public string? FileName { get; init; }
    [JsonPropertyName("referans")] public string? Referrer { get; init; }
    [JsonPropertyName("cerezler")] public string? Cookies { get; init; }
    [JsonPropertyName("kullaniciAjani")] public string? UserAgent { get; init; }
    [JsonPropertyName("boyut")] public long? Size { get; init; }
    [JsonPropertyName("sayfa")] public bool? IsPage { get; init; }
    /// <summary>İndirmeden önce kaynağı yoklat.</summary>
    [JsonPropertyName("yokla")] public bool? Probe { get; init; }
}

/// <summary>Vallevan → istemci yanıtı.</summary>
public sealed record DownloadPipeReply
{
    /// <summary>
    /// Ok is not nullable, so a reply without this key deserializes as false.
    /// </summary>
    [JsonPropertyName("tamam")] public bool Ok { get; init; }
    [JsonPropertyName("kimlik")] public string? Id { get; init; }
    [JsonPropertyName("hata")] public string? Error { get; init; }
    [JsonPropertyName("surum")] public string? Version { get; init; }
    [JsonPropertyName("indirmeler")] public int? Downloads { get; init; }
    /// <summary>İndirme tarayıcıda kalsın; nedeni Error'da.</summary>
    [JsonPropertyName("tarayicidaKalsin")] public bool? LeaveToBrowser { get; init; }

    public static DownloadPipeReply Fail(string error) => new() { Ok = false, Error = error };

    /// <summary>
    /// Both factories set Ok to false. Only LeaveToBrowser, which is null from Fail and true here,
    /// tells a hand-back to the browser apart from a plain failure.
    /// </summary>
    public static DownloadPipeReply KeepInBrowser(string reason) => new() { Ok = false, Error = reason, LeaveToBrowser = true };
}
