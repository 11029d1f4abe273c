namespace Vallevan.Core.Downloads;

/// <summary>
/// Uygulamanın indirme olaylarına bağlandığı kancalar.
/// </summary>
public static class DownloadFileHooks
{
    public static Action<string>? PreparePart { get; set; }

    /// <summary>İndirilen dosya yerleştirildiğinde son yol, adres ve yönlendiren adresle çağrılır.</summary>
    public static Action<string, string, string?>? Finished { get; set; }

    /// <summary>
    /// Each hook is a single settable delegate, and assigning one replaces the previous handler.
    /// </summary>
    public static Func<string, bool>? OpenFile { get; set; }
}
