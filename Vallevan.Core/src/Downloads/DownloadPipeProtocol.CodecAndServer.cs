using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Downloads;

/// <summary>
/// Named pipe ile tarayıcı bileşeni arasındaki JSON satırlı istek/yanıt protokolü.
/// Her istek ve yanıt bir satırdır; pipe arayüzü UTF-8 konuşur, ANSI yoktur.
/// </summary>
public static class DownloadPipeProtocol
{
    /// <summary>
    /// Message type values are matched on the wire, so renaming them breaks any client already
    /// sending these strings.
    /// </summary>
    public const string TypeDownload = "indir";
    public const string TypeStatus = "durum";

    /// <summary>Bir istek satırının en fazla karakter sayısı.</summary>
    public const int MaxLineChars = 1024 * 1024;

    /// <summary>Pipe adı işletim sistemi kullanıcısına bağlanır.</summary>
    public static string PipeName(string? userName = null)
        // VALLEVAN_INDIR_KANALI (the native host's override) names the pipe unless a user is given.
        => userName is null && Environment.GetEnvironmentVariable("VALLEVAN_INDIR_KANALI") is { Length: > 0 } env
            ? env : $"vallevan-{userName ?? Environment.UserName}-indir";

    /// <summary>
    /// Null properties are left out of the output, so a reply with no error carries no error field
    /// at all.
    /// </summary>
    public static string Serialize(DownloadPipeRequest request)
        => System.Text.Json.JsonSerializer.Serialize(request, Json);

    public static string Serialize(DownloadPipeReply reply)
        => System.Text.Json.JsonSerializer.Serialize(reply, Json);

    /// <summary>Bir satırı isteğe çözer; çözülemezse hatayı <paramref name="error"/> ile verir.</summary>
    public static DownloadPipeRequest? ParseRequest(string line, out string? error)
    {
        error = null;
        // Blank or whitespace-only lines are rejected before JSON parsing and get their own error
        // message.
        if (string.IsNullOrWhiteSpace(line))
        {
            error = L.T("Boş istek.");
            return null;
        }
        try
        {
            var request = System.Text.Json.JsonSerializer.Deserialize<DownloadPipeRequest>(line, Json);
            // A literal JSON null, or an object with no type value, is treated as malformed rather
            // than passed on to the handler.
            if (request is null || string.IsNullOrWhiteSpace(request.Type))
            {
                error = L.T("İstekte \"tur\" alanı yok.");
                return null;
            }
            return request;
        }
        catch (JsonException)
        {
            error = L.T("İstek geçerli bir JSON değil.");
            return null;
        }
    }

    public static DownloadPipeReply? ParseReply(string line)
    {
        // Returns null rather than throwing for blank or malformed lines, so the caller cannot
        // tell a missing reply from a broken one.
        if (string.IsNullOrWhiteSpace(line)) return null;
        try { return System.Text.Json.JsonSerializer.Deserialize<DownloadPipeReply>(line, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// İstek alanlarını <see cref="DownloadRequest"/>'e çevirir. Adres, içindeki kimlik
    /// bilgisi ayrılarak denetlenir; geçerli bir http ya da https adresi değilse
    /// <paramref name="error"/>'la reddedilir.
    /// </summary>
    public static DownloadRequest? ToDownloadRequest(DownloadPipeRequest request, out string? error)
    {
        error = null;
        // Credentials are stripped only for this check; the stored Url keeps the trimmed original,
        // credentials included.
        if (!Uri.TryCreate(DownloadHttp.SplitCredentials(request.Url ?? "").Item1, UriKind.Absolute, out var uri) || !DownloadHttp.IsSupported(uri))
        {
            error = L.T("Geçerli bir http ya da https adresi gerekli.");
            return null;
        }
        return new DownloadRequest
        {
            Url = request.Url!.Trim(),
            FileName = request.FileName,
            Referrer = request.Referrer,
            Cookies = request.Cookies,
            UserAgent = request.UserAgent,
            Size = request.Size,
            IsPage = request.IsPage ?? false,
            Source = DownloadSources.Browser,
        };
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// Tarayıcı bileşeninin bağlandığı pipe. Her bağlantı ayrı bir görevde satır satır
/// işlenir; bayat bağlantılar <see cref="IdleTimeout"/> ile kapatılır.
/// </summary>
public sealed class DownloadPipeServer : IDisposable
{
    private readonly Func<DownloadPipeRequest, CancellationToken, Task<DownloadPipeReply>> _handler;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    /// <summary>Bir istek bu süre içinde gelmezse bağlantı kapatılır.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public DownloadPipeServer(
        Func<DownloadPipeRequest, CancellationToken, Task<DownloadPipeReply>> handler,
        string? pipeName = null)
    {
        _handler = handler;
        PipeName = pipeName ?? DownloadPipeProtocol.PipeName();
    }

    public string PipeName { get; }

    /// <summary>Dinleyici kurulamadıysa nedeni.</summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Calling Start again is harmless: the loop task is created only once.
    /// </summary>
    public void Start() => _loop ??= Task.Run(LoopAsync);

    private async Task LoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            NamedPipeServerStream server;
            try
            {
                // Creation failure ends the loop for good; Error holds the reason and no retry
                // follows.
                server = Create(PipeName);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return;
            }

            try
            {
                // Only cancellation ends the loop here; any other failure while waiting propagates
                // and faults the loop task.
                await server.WaitForConnectionAsync(_cts.Token);
            }
            catch (Exception) when (_cts.IsCancellationRequested)
            {
                await server.DisposeAsync();
                return;
            }
            // Each client gets its own task and the loop returns at once to create the next
            // instance; this needs MaxAllowedServerInstances.
            _ = Task.Run(() => HandleAsync(server, _cts.Token));
        }
    }

    private static NamedPipeServerStream Create(string name)
    {
        return OperatingSystem.IsWindows()
            ? CreateWindows(name)
            : new NamedPipeServerStream(
                name,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
    }

    /// <summary>
    /// On Windows the access rule comes from an explicit ACL; elsewhere PipeOptions.CurrentUserOnly
    /// limits access.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static NamedPipeServerStream CreateWindows(string name)
    {
        return NamedPipeServerStreamAcl.Create(
            name,
            PipeDirection.InOut,
            maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: DownloadPipeAcl.Build(DownloadPipeAcl.ForCurrentUser()));
    }

    /// <summary>Bağlanan istemcinin kabul edilip edilmeyeceğine karar veren isteğe bağlı denetim.</summary>
    public static Func<NamedPipeServerStream, bool>? ClientValidator { get; set; }

    /// <summary>
    /// Dinleyeni kalmamış eski bir yuva dosyasını siler; ona bağlanılabiliyorsa
    /// dosyaya dokunmaz.
    /// </summary>
    private static void TryRemoveStaleSocket(string name)
    {
        // Unix .NET pipes are backed by a socket file under the temp directory with this prefix; a
        // leftover file from a dead server can block a new listener.
        string file = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
        try
        {
            if (!File.Exists(file)) return;
            using var probe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // A successful connect means a live server owns the file, so it is left in place.
            try { probe.Connect(200); return; }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { }
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Bir bağlantıdaki istekleri sırayla okur ve yanıtlar; işleyicide oluşan hata
    /// yanıt olarak döner. Servis kapanınca ya da bağlantı boşta kalınca biter.
    /// </summary>
    private async Task HandleAsync(NamedPipeServerStream server, CancellationToken token)
    {
        // The server stream is disposed on every exit path, including a validator rejection.
        await using var _ = server;
        try
        {
            var allowed = ClientValidator;
            if (allowed is not null && !allowed(server)) return;
            // Without a BOM, and with BOM detection off, the stream is read as pure UTF-8.
            using var reader = new StreamReader(server, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, leaveOpen: true);
            await using var writer = new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true)
            {
                AutoFlush = true, NewLine = "\n",
            };
            while (!token.IsCancellationRequested)
            {
                // A fresh linked source per request restarts the idle timer, so only the gap
                // between requests is limited, not the whole connection.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
                idle.CancelAfter(IdleTimeout);
                string? line;
                try { line = await ReadLineAsync(reader, DownloadPipeProtocol.MaxLineChars, idle.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                if (line is null) return;

                var request = DownloadPipeProtocol.ParseRequest(line, out var error);
                DownloadPipeReply reply;
                if (request is null)
                {
                    reply = DownloadPipeReply.Fail(error ?? L.T("İstek okunamadı."));
                }
                else
                {
                    // Handler exceptions become failure replies so that one bad request does not
                    // drop the connection; cancellation still ends it.
                    try { reply = await _handler(request, token).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { reply = DownloadPipeReply.Fail(ex.Message); }
                }
                await writer.WriteLineAsync(DownloadPipeProtocol.Serialize(reply).AsMemory(), token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or InvalidDataException)
        {
            // İstemci yarıda kapandı ya da satır sınırını aştı; sıradaki istemci beklesin.
        }
    }

    /// <summary>
    /// Bir satır okur ve sondaki CR'yi atar. Akış bittiğinde hiç karakter okunmadıysa
    /// null döner; satır sınırı aşılırsa <see cref="InvalidDataException"/> atar.
    /// </summary>
    internal static async Task<string?> ReadLineAsync(StreamReader reader, int maxChars, CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Reading one char at a time lets the length limit stop the read as soon as it is
        // exceeded, instead of buffering an unbounded line.
        var one = new char[1];
        while (true)
        {
            if (await reader.ReadAsync(one, ct).ConfigureAwait(false) == 0)
                return sb.Length == 0 ? null : sb.ToString();
            char c = one[0];

            if (c == '\n') { return sb.ToString().TrimEnd('\r'); }
            sb.Append(c);
            // The check runs after Append, so a line may hold exactly maxChars characters; one
            // more throws.
            if (sb.Length > maxChars) throw new InvalidDataException(L.T("İstek satırı çok uzun."));
        }
    }

    public void Dispose() => _cts.Cancel();
}
