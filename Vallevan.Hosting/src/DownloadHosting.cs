using Vallevan.Core.Downloads;
using Vallevan.Core.Platform;

namespace Vallevan.Hosting;

/// <summary>Tüm Vallevan giriş noktaları (GUI + CLI) için indirme kurulumu:
/// <list type="bullet">
///   <item><b>Linux</b> — kancalar boş kalır, ortak varsayılanlar kullanılır.</item>
///   <item><b>Windows</b> — seyrek parça dosyası, internet kaynağı işareti, yükseltilmemiş açma ve
///         adlandırılmış kanal istemcisinin aynı kullanıcı olduğunun denetimi.</item>
/// </list></summary>
public static class DownloadHosting
{
    /// <summary>
    /// This flag is not synchronized, so Configure is expected to run once at startup before
    /// concurrent use.
    /// </summary>
    private static bool _configured;

    /// <summary>Verilirse <paramref name="version"/> indirme kullanıcı aracısına yazılır; OS kancaları yalnız bir kez takılır.</summary>
    public static void Configure(string? version = null)
    {
        // The user agent is replaced on every call that passes a version, even after the hooks are
        // installed.
        if (version != null) DownloadHttp.DefaultUserAgent = "Vallevan/" + version;
        // Hooks are installed only on the first call, so later calls cannot replace or duplicate
        // them.
        if (_configured) return;
        _configured = true;

        if (OperatingSystem.IsWindows())
        {
            DownloadFileHooks.PreparePart = Vallevan.Windows.Downloads.WindowsDownloadFiles.TryMakeSparse;
            DownloadFileHooks.Finished = Vallevan.Windows.Downloads.WindowsDownloadFiles.MarkFromInternet;
            DownloadFileHooks.OpenFile = Vallevan.Windows.Downloads.WindowsDownloadFiles.OpenUnelevated;
            // The pipe server then accepts only clients running as the same user.
            DownloadPipeServer.ClientValidator = Vallevan.Windows.Downloads.WindowsPipeClientCheck.IsSameUser;
        }
    }

    /// <summary>İndirilen dosyayı açar: takılı OS kancası varsa onunla, yoksa kabuğun varsayılan açıcısıyla.</summary>
    public static bool OpenDownloadedFile(string path) =>
        DownloadFileHooks.OpenFile?.Invoke(path) ?? ShellOpener.Open(path);
}
