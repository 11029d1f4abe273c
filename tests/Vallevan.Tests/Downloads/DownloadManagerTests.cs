using System.Net;
using System.Net.Sockets;
using Vallevan.Core.Downloads;
using Xunit;

namespace Vallevan.Tests.Downloads;

/// <summary>The download manager against a file served on loopback, and the browser pipe feeding it.</summary>
public sealed class DownloadManagerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("vallevan-indirme-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    private DownloadManager NewManager() => new(new DownloadManagerOptions
    {
        ConfigDir = Path.Combine(_root, "ayar"),
        DefaultDownloadsFolder = () => Path.Combine(_root, "indirilenler"),
        TempDir = Path.Combine(_root, "gecici"),
        // Small segments so a 3 MB file is fetched over several connections.
        TransferOverrides = new TransferOptions { MinSplit = 256 * 1024, SaveInterval = TimeSpan.FromMilliseconds(100) },
        PumpInterval = TimeSpan.FromMilliseconds(50),
        FindYtDlp = () => null,
        FindFfmpeg = () => null,
    });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Fetches_file_from_loopback_and_stores_it(bool ranges)
    {
        var data = new byte[3 * 1024 * 1024 + 123];
        new Random(7).NextBytes(data);
        using var server = new FileServer(data, ranges);
        await using var manager = NewManager();
        var done = new TaskCompletionSource<DownloadItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.Completed += item => done.TrySetResult(item);
        manager.Failed += item => done.TrySetException(new Exception(item.Error));
        manager.Start();

        var added = manager.Add(new DownloadRequest
            { Url = server.Url + "dosyalar/veri.bin", Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)) });
        var finished = await done.Task.WaitAsync(TimeSpan.FromSeconds(30), TestContext.Current.CancellationToken);
        await manager.StopAsync();

        // The name comes from Content-Disposition (filename*, UTF-8), the folder from the category.
        Assert.Equal(Path.Combine(_root, "indirilenler", "Diğer", "örnek veri.bin"), finished.FilePath);
        Assert.Equal(data, File.ReadAllBytes(finished.FilePath!));
        Assert.False(File.Exists(DownloadFileNames.PartPath(finished.FilePath!)));
        Assert.False(File.Exists(DownloadFileNames.StatePath(finished.FilePath!)));
        if (ranges) Assert.True(server.RangeRequests > 2, "segmented download expected");

        var stored = Assert.Single(new DownloadStore(Path.Combine(_root, "ayar")).Load());
        Assert.Equal((added.Id, DownloadStatus.Completed, (long?)data.Length), (stored.Id, stored.Status, stored.TotalBytes));
        Assert.Equal(finished.FilePath, stored.FilePath);
    }

    [Fact]
    public async Task Paused_download_resumes_from_its_part_file()
    {
        var data = new byte[2 * 1024 * 1024];
        new Random(3).NextBytes(data);
        using var server = new FileServer(data, ranges: true);
        await using var manager = NewManager();
        var done = new TaskCompletionSource<DownloadItem>(TaskCreationOptions.RunContinuationsAsynchronously);
        manager.Completed += item => done.TrySetResult(item);
        manager.Start();
        var ct = TestContext.Current.CancellationToken;

        // 1 MB/s keeps the transfer running long enough to pause it halfway.
        var id = manager.Add(new DownloadRequest { Url = server.Url + "veri.bin", SpeedLimit = 1024 * 1024, Connections = 2 }).Id;
        while (manager.Get(id)!.Item.DownloadedBytes < 300 * 1024) await Task.Delay(20, ct);
        Assert.True(manager.Pause(id));
        while (manager.Get(id)!.Item.Status != DownloadStatus.Paused) await Task.Delay(20, ct);
        var paused = manager.Get(id)!.Item;
        var saved = PartState.Load(DownloadFileNames.StatePath(paused.FilePath!))!.Segments
            .Where(s => !s.IsComplete).Select(s => s.Position).ToHashSet();
        Assert.NotEmpty(saved);
        var firstStarts = server.Starts.Count;

        manager.SetSpeedLimit(id, 0);
        Assert.True(manager.Resume(id));
        var finished = await done.Task.WaitAsync(TimeSpan.FromSeconds(30), ct);
        Assert.Equal(data, File.ReadAllBytes(finished.FilePath!));
        // After the resume each segment went on from its saved position; besides the probe only a
        // segment that had not started yet asks for byte 0.
        var resumed = server.Starts.Skip(firstStarts).ToList();
        Assert.Superset(saved, resumed.ToHashSet());
        Assert.Equal(saved.Contains(0) ? 2 : 1, resumed.Count(s => s == 0));
    }

    [Fact]
    public async Task Pipe_server_adds_indir_request_and_answers_durum()
    {
        await using var manager = NewManager();
        var name = "vallevan-test-" + Guid.NewGuid().ToString("N")[..12];
        using var server = new DownloadPipeServer((request, _) => Task.FromResult(request.Type switch
        {
            DownloadPipeProtocol.TypeStatus => new DownloadPipeReply { Ok = true, Downloads = manager.UnfinishedCount },
            DownloadPipeProtocol.TypeDownload => DownloadPipeProtocol.ToDownloadRequest(request, out var error) is { } r
                ? new DownloadPipeReply { Ok = true, Id = manager.Add(r).Id }
                : DownloadPipeReply.Fail(error!),
            _ => DownloadPipeReply.Fail("?"),
        }), name);
        server.Start();
        var client = new DownloadPipeClient(name) { ConnectTimeout = TimeSpan.FromSeconds(5) };
        var ct = TestContext.Current.CancellationToken;

        var reply = await client.SendAsync(new DownloadPipeRequest
        {
            Type = "indir", Url = "https://kullanici:gizli@ornek.test/a/kurulum.exe", Cookies = "oturum=1", Referrer = "https://ornek.test/",
        }, ct);
        Assert.True(reply.Ok, reply.Error);
        var item = manager.Get(reply.Id!)!.Item;
        // The login leaves the address; it is kept apart from the stored item.
        Assert.Equal(("https://ornek.test/a/kurulum.exe", DownloadSources.Browser, DownloadStatus.Queued), (item.Url, item.Source, item.Status));

        var status = await client.SendAsync(new DownloadPipeRequest { Type = "durum" }, ct);
        Assert.Equal((true, (int?)1), (status.Ok, status.Downloads));

        // The native host's own pipe client speaks the same keys.
        var host = await new Vallevan.NativeHost.VallevanPipeClient(name).SendAsync(
            new Vallevan.NativeHost.DownloadRequest("https://ornek.test/b/arsiv.zip", "yedek.zip", null, null, null, 2048).ToPipeJson(),
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), ct);
        Assert.True(host["tamam"]!.GetValue<bool>());
        var fromHost = manager.Get(host["kimlik"]!.GetValue<string>())!.Item;
        Assert.Equal(("yedek.zip", (long?)2048), (fromHost.SuggestedFileName, fromHost.TotalBytes));

        var bad = await client.SendAsync(new DownloadPipeRequest { Type = "indir", Url = "ftp://ornek.test/x" }, ct);
        Assert.False(bad.Ok);
        Assert.Null(server.Error);
    }

    /// <summary>Serves one file at every path, with byte ranges or without.</summary>
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly byte[] _data;
        private readonly bool _ranges;
        private int _rangeRequests;

        public FileServer(byte[] data, bool ranges)
        {
            _data = data;
            _ranges = ranges;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }

        public string Url { get; }
        public int RangeRequests => Volatile.Read(ref _rangeRequests);
        public System.Collections.Concurrent.ConcurrentQueue<long> Starts { get; } = new();

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        }

        private async Task Serve(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                response.Headers["Content-Disposition"] = "attachment; filename=\"yedek.bin\"; filename*=UTF-8''%C3%B6rnek%20veri.bin";
                response.Headers["ETag"] = "\"v1\"";
                long first = 0, last = _data.Length - 1;
                var range = context.Request.Headers["Range"];
                if (_ranges && range is not null && range.StartsWith("bytes="))
                {
                    var parts = range[6..].Split('-');
                    first = long.Parse(parts[0]);
                    if (parts[1].Length > 0) last = Math.Min(last, long.Parse(parts[1]));
                    Interlocked.Increment(ref _rangeRequests);
                    Starts.Enqueue(first);
                    response.StatusCode = 206;
                    response.Headers["Content-Range"] = $"bytes {first}-{last}/{_data.Length}";
                }
                response.ContentLength64 = last - first + 1;
                await response.OutputStream.WriteAsync(_data.AsMemory((int)first, (int)(last - first + 1)));
                response.Close();
            }
            catch (Exception) { response.Abort(); }
        }

        public void Dispose() => _listener.Close();
    }
}
