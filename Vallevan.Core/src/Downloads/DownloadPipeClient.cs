/*
 * Sends one download request over a local named pipe and returns the single reply line, starting
 * the app in the background when nobody is listening. SendAsync connects, checks the pipe's owner
 * on Windows, writes one JSON line and reads one line back. If the pipe can't be reached,
 * SendAsync throws DownloadPipeUnavailableException. A slow reply becomes a Fail reply instead.
 * SendWithAutoStartAsync catches that exception once, launches the executable, then polls
 * SendAsync until its deadline.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>Kanal yok/erişilmiyor/bağlantı koptu hatası. CLI ve tarayıcı köprüsü "devret" sinyali olarak okur.</summary>
public sealed class DownloadPipeUnavailableException : Exception
{
    public DownloadPipeUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// İndirme kanalı istemcisi. CLI, tarayıcı köprüsü ve Vallevan'ın kendi UI'ı aynı sözleşmeyi kullanır.
/// Güvenlik: Linux'ta kanal yalnız bu kullanıcıya açılır; Windows'ta istemci kanalın sahibinin
/// bu kullanıcı olduğunu SID ile doğrular.
/// </summary>
public sealed class DownloadPipeClient
{
    public DownloadPipeClient(string? pipeName = null) { PipeName = pipeName ?? DownloadPipeProtocol.PipeName(); }

    public string PipeName { get; }

    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Yanıt bekleme süresi.</summary>
    public TimeSpan ReplyTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Açık bir istekle kanal açar. Yoksa/zaman aşımıysa <see cref="DownloadPipeUnavailableException"/>.</summary>
    public async Task<DownloadPipeReply> SendAsync(DownloadPipeRequest request, CancellationToken ct)
    {
        // On Windows CurrentUserOnly is left off, and the owner check after connecting does that
        // job instead.
        PipeOptions options = PipeOptions.Asynchronous | (OperatingSystem.IsWindows()
            ? PipeOptions.None
            : PipeOptions.CurrentUserOnly); // Linux: yalnız bu kullanıcının soketi, Windows: sahip aşağıda SID ile doğrulanır
        await using NamedPipeClientStream pipe = new(".", PipeName, PipeDirection.InOut, options);
        try
        {
            // The default 2 s becomes 2000 ms. Cancellation of ct is not in the filter, so it
            // propagates unchanged.
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            throw new DownloadPipeUnavailableException(L.T("Vallevan çalışmıyor (indirme kanalına bağlanılamadı)."), exception);
        }

        if (OperatingSystem.IsWindows()) VerifyOwnerWindows(pipe);

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The reply timer starts only after connecting, so the two timeouts add up. With the
        // defaults that is at most about 2 s plus 15 s.
        linked.CancelAfter(ReplyTimeout);
        try
        {
            // No BOM, an LF line ending and AutoFlush frame the request as exactly one JSON line
            // that reaches the server before the read starts. Because of leaveOpen, only the
            // pipe's own using closes the pipe.
            await using StreamWriter writer = new(pipe, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\n", AutoFlush = true };
            using StreamReader reader = new(pipe, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            await writer.WriteLineAsync(DownloadPipeProtocol.Serialize(request).AsMemory(), linked.Token).ConfigureAwait(false);

            string? line = await DownloadPipeServer.ReadLineAsync(reader, DownloadPipeProtocol.MaxLineChars, linked.Token).ConfigureAwait(false);
            return DownloadPipeProtocol.ParseReply(line) ?? DownloadPipeReply.Fail(L.T("Vallevan'tan anlaşılır bir yanıt gelmedi."));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // This is reached only when the linked timer fired, not the caller's token. The
            // timeout is therefore reported as a failed reply, which does not trigger auto-start.
            return DownloadPipeReply.Fail(L.T("Vallevan zamanında yanıt vermedi."));
        }
        catch (IOException exception)
        {
            // A break during the write or the read counts as unavailable, so
            // SendWithAutoStartAsync will try to start the app.
            throw new DownloadPipeUnavailableException(L.T("Vallevan ile bağlantı koptu."), exception);
        }
    }

    /// <summary>Vallevan kapalıysa arka planda başlatır ve kanal açılana dek <paramref name="startWait"/> süresince yeniden dener.</summary>
    public async Task<DownloadPipeReply> SendWithAutoStartAsync(DownloadPipeRequest request,
        string? vallevanExecutable, TimeSpan startWait, CancellationToken ct)
    {
        try
        {
            // Only the unavailable exception leads to a start attempt. A Fail reply or any other
            // exception goes straight back to the caller.
            return await SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (DownloadPipeUnavailableException)
        {
            string? executable = vallevanExecutable ?? FindVallevanExecutable();
            if (executable is null || !StartVallevanInBackground(executable))
                throw new DownloadPipeUnavailableException(L.T("Vallevan çalışmıyor ve başlatılamadı."));
        }

        // Each round waits 500 ms and may then spend up to ConnectTimeout connecting. With
        // startWait of 10 s, the last attempt can end about 2 s past the deadline. A zero
        // startWait skips the loop and throws the started-but-silent error.
        DateTime deadline = DateTime.UtcNow + startWait;
        DownloadPipeUnavailableException? lastError = null;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
            try
            {
                return await SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (DownloadPipeUnavailableException exception)
            {
                lastError = exception;
            }
        }
        throw lastError ?? new DownloadPipeUnavailableException(L.T("Vallevan başlatıldı ama zamanında yanıt vermedi."));
    }

    /// <summary>Yardımcı programın yanındaki vallevan/vallevan.exe.</summary>
    public static string? FindVallevanExecutable(string? directory = null)
    {
        string name = OperatingSystem.IsWindows() ? "vallevan.exe" : "vallevan";
        // The directories are tried in order: the given one, the app base directory, then the
        // folder of the running process. Nulls are dropped and exact duplicates are tried once.
        foreach (string folder in new[] { directory, AppContext.BaseDirectory, Path.GetDirectoryName(Environment.ProcessPath) }.OfType<string>().Distinct())
        {
            string candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>`vallevan --arka-plan` başlatır ve pencere beklemez (best-effort).</summary>
    public static bool StartVallevanInBackground(string executable)
    {
        try
        {
            ProcessStartInfo info;
            if (OperatingSystem.IsWindows())
            {
                info = new(executable, "--arka-plan") { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) ?? "" };
            }
            else
            {
                // Linux'ta /bin/sh ile standart akışlar kapatılarak başlatılır;
                // çalıştırılacak yol her zaman "$0" argümanı olarak verilir.
                info = new("/bin/sh") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) ?? "/" };
                info.ArgumentList.Add("-c");
                // The path is passed as $0 instead of being spliced into the script, so spaces or
                // shell characters in it are not parsed. exec replaces the shell, and the
                // redirects detach the standard streams.
                info.ArgumentList.Add("exec \"$0\" --arka-plan </dev/null >/dev/null 2>&1");
                info.ArgumentList.Add(executable);
            }
            using Process? process = Process.Start(info);
            // True only means a process was started. Nothing waits for the pipe, and disposing the
            // Process object leaves the child running.
            return process != null;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares the pipe's owner SID with the current user's SID. A missing or different owner
    /// raises the unavailable exception, which SendWithAutoStartAsync treats like an absent pipe.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void VerifyOwnerWindows(NamedPipeClientStream pipe)
    {
        using System.Security.Principal.WindowsIdentity current = System.Security.Principal.WindowsIdentity.GetCurrent();
        System.Security.Principal.IdentityReference? owner = pipe.GetAccessControl().GetOwner(typeof(System.Security.Principal.SecurityIdentifier));
        if (owner is null || !owner.Equals(current.User))
            throw new DownloadPipeUnavailableException(L.T("İndirme kanalı bu kullanıcıya ait değil; istek gönderilmedi."));
    }
}
