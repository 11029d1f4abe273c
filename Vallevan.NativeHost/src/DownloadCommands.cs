using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vallevan.NativeHost;

/// <summary>
/// One download the extension asked for, after the WebExtension native
/// protocol has been reduced to what Vallevan's <c>indir</c> request carries.
/// </summary>
/// <remarks>
/// <see cref="ToPipeJson"/> is the request Vallevan's channel expects; optional
/// fields are only written when they are present. <c>Page</c> is set only
/// on the extension's blank-tab retry; <c>false</c> keeps the wire request
/// unchanged.
/// </remarks>
public sealed record DownloadRequest(
    string Url,
    string?   FileName,
    string?   Referrer,
    string?   Cookies,
    string?   UserAgent,
    long?     Size,
    bool      Page      = false,
    bool      Probe     = false)
{
    /// <summary>The <c>indir</c> request sent over Vallevan's download channel.</summary>
    public JsonObject ToPipeJson()
    {
        // "tur" and "url" are always written; the other keys appear only when set, so the peer
        // sees an absent key rather than null.
        JsonObject json = new() { ["tur"] = "indir", ["url"] = Url };
        if (FileName is not null) json["dosyaAdi"] = FileName;
        if (Referrer is not null) json["referans"] = Referrer;
        if (Cookies is not null) json["cerezler"] = Cookies;
        if (UserAgent is not null) json["kullaniciAjani"] = UserAgent;
        // Size is written as a JSON number; a size of 0 is still sent since only null is skipped.
        if (Size.HasValue) json["boyut"] = Size.Value;
        // Written only when true, so a request with Page false serializes exactly as one without
        // it.
        if (Page) json["sayfa"] = true;
        if (Probe) json["yokla"] = true;
        return json;
    }

    /// <summary>Scheme and host of <see cref="Url"/> only, or "?" when it is not absolute.</summary>
    public string Describe()
    {
        // A relative or malformed URL yields "?"; path, query and credentials are never included
        // in the description.
        if (!Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri))
            return "?";
        return uri.Scheme + "://" + uri.Host;
    }
}

/// <summary>
/// One line the extension sent the native host.
/// </summary>
public abstract record HostCommand;

/// <summary>
/// The extension asks whether the native host is present.
/// </summary>
public sealed record StatusCommand : HostCommand
{
    /// <summary>The status request sent over Vallevan's download channel.</summary>
    public static JsonObject PipeJson() => new() { ["tur"] = "durum" };
}

/// <summary>
/// One download to hand to Vallevan. <paramref name="StartVallevan"/> is the
/// WebExtension native-host protocol's <c>start</c> field; Vallevan's
/// <c>indir</c> request carries no such field.
/// </summary>
public sealed record DownloadCommand(DownloadRequest Request, bool StartVallevan) : HostCommand;

/// <summary>
/// One entry of a bulk handoff. <paramref name="Error"/> is the reason an
/// entry could not be turned into a request at all; such an entry still
/// travels through Vallevan, which accounts for every rejection.
/// </summary>
public sealed record BatchItem(DownloadRequest Request, string? Error);
