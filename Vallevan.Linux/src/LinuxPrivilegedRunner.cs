/*
 * Runs privileged work on Linux by one of three routes: directly in-process when the process is
 * already privileged, through a long-lived helper process started once through pkexec, or through
 * a separate pkexec call for each operation. EnsureHelperAsync starts the helper lazily under a
 * semaphore and caches it in _helper, and every public operation asks it for a client. RunAsync,
 * DeleteFilesAsync and WriteFileAsync fall back to pkexec when the helper is off, fails to start
 * or declines. WriteSysfsAsync, InstallPackageFileAsync and RestartServicesAsync have no pkexec
 * fallback; when privileged they pass their request to HelperServer.HandleAsync in-process.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Platform.Elevation;
using Vallevan.Core.Scanning;

namespace Vallevan.Linux;

/// <summary>
/// pkexec ile yetki yükseltme. İnce bir köprü: tek tek <c>rm</c> değil
/// toplu silme gibi işlemler tek pkexec çağrısında batch'lenir; kullanıcı
/// her şey için tek kez şifre girer.
/// Mevcut süreç zaten root ise pkexec atlanır (dev kolaylığı).
/// </summary>
public sealed class LinuxPrivilegedRunner : IPrivilegedRunner, IAsyncDisposable
{
    private readonly CommandRunner _commands;
    /// <summary>
    /// Optional factory that replaces DefaultLaunch; if it returns null, the helper is marked as
    /// failed.
    /// </summary>
    private readonly Func<System.Diagnostics.ProcessStartInfo>? _helperLaunch;
    private readonly bool _helperEnabled;
    /// <summary>
    /// Cached client, replaced on the next request once it is no longer alive.
    /// </summary>
    private HelperClient? _helper;
    /// <summary>
    /// Set after a failed start; later EnsureHelperAsync calls then return null unless they pass
    /// retryAfterFailure.
    /// </summary>
    private bool _helperFailed;
    /// <summary>
    /// Serializes helper starts so concurrent callers cannot launch two helpers.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);

    public LinuxPrivilegedRunner(
        CommandRunner commands,
        Func<System.Diagnostics.ProcessStartInfo>? helperLaunch = null,
        bool? helperEnabled = null)
    {
        _commands = commands;
        _helperLaunch = helperLaunch;
        // An explicit argument wins. Otherwise the helper is on unless VALLEVAN_YARDIMCI is exactly
        // "0".
        _helperEnabled = helperEnabled ?? Environment.GetEnvironmentVariable("VALLEVAN_YARDIMCI") != "0";
    }

    /// <summary>
    /// The helper is not considered here, because the default helper launch itself needs pkexec.
    /// </summary>
    public bool IsAvailable => IsAlreadyElevated || CommandRunner.IsAvailable("pkexec");

    public bool IsAlreadyElevated => Environment.IsPrivilegedProcess;

    /// <summary>Yetkili yardımcı bağlı mı: ilk kullanımda açılır, sonrasında
    /// her istek şifresiz gider. Kapalıysa/başlamazsa pkexec yolu (batch)
    /// kullanılır.</summary>
    public bool HelperConnected => _helper is { IsAlive: true };
    /// <summary>
    /// Receives the helper launch command line and is handed to HelperClient.StartAsync.
    /// </summary>
    public Action<string>? Log { get; set; }

    public async Task<CommandResult> RunAsync(
        string file,
        IReadOnlyList<string> args,
        CancellationToken ct,
        TimeSpan? timeout = null)
    {
        // When already privileged the command runs directly, with the same 10-minute default
        // timeout as the other branches.
        if (IsAlreadyElevated)
        {
            return await _commands.RunAsync(file, args, ct, timeout ?? TimeSpan.FromMinutes(10)).ConfigureAwait(false);
        }

        // For an "env" wrapper, the variables go into Env and the wrapped command becomes the
        // target: file "env" with args ["LANG=C","apt","-y"] sends File "apt", Args ["-y"] and Env
        // {LANG=C}.
        var (elevatedEnv, cmdArgs) = SplitEnv(file, args);
        var helper = await EnsureHelperAsync(ct).ConfigureAwait(false);
        if (helper is not null)
        {
            var target = elevatedEnv is null ? file : cmdArgs[0];
            var pass = elevatedEnv is null ? args : [.. cmdArgs.Skip(1)];
            var response = await helper.SendAsync(new HelperRequest
            {
                Op = "run",
                File = target,
                Args = pass.ToArray(),
                Env = elevatedEnv,
                TimeoutSeconds = (int)(timeout ?? TimeSpan.FromMinutes(10)).TotalSeconds,
            }, ct).ConfigureAwait(false);
            // Any other response, including ordinary failures, is final and is not retried through
            // pkexec.
            if (response.Code != 126 || response.Ok)
            {
                return response.ToCommandResult();
            }
            // izin diyaloğu iptal edildi → pkexec yoluna düş
        }
        // The original file and args are passed, so an env wrapper runs as "pkexec env NAME=VALUE
        // cmd ...".
        return await PkexecAsync(file, args, ct, timeout).ConfigureAwait(false);
    }

    public async Task<CommandResult> DeleteFilesAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        // An empty list returns at once without starting the helper or calling pkexec.
        if (paths.Count == 0)
        {
            return new CommandResult(0, "", "", false);
        }

        if (IsAlreadyElevated)
        {
            var direct = FileCleaner.DeleteFiles(paths, ct);
            // Exit 1 if the cleaner reports failure; StdOut carries the deleted count and freed
            // bytes separated by a tab, and errors are joined with newlines.
            return new CommandResult(direct.Success ? 0 : 1, $"{direct.FilesDeleted}\t{direct.BytesFreed}", string.Join("\n", direct.Errors));
        }

        // Önce şifresiz yardımcı; yolu kabul ederse normal pkexec yoluna hiç
        // gidilmez.
        var helper = await EnsureHelperAsync(ct).ConfigureAwait(false);
        if (helper is not null)
        {
            var response = await helper.SendAsync(new HelperRequest
            {
                Op = "rm",
                Paths = paths.ToArray(),
            }, ct).ConfigureAwait(false);
            // Only a failed response whose error text contains that exact substring (ordinal
            // comparison) falls through; every other failure is returned as is.
            if (response.Ok || !response.Err.Contains("izin yok", StringComparison.Ordinal))
            {
                return response.ToCommandResult();
            }
            // izin yok → kapsam dışı yol; pkexec (güvenli `--` argv) yoluna düş
        }
        // "-f" ignores missing files, and "--" ends option parsing so a path starting with "-" is
        // still treated as a file.
        return await PkexecAsync("rm", ["-f", "--", .. paths], ct, null).ConfigureAwait(false);
    }

    public async Task<CommandResult> WriteFileAsync(string path, string content, CancellationToken ct)
    {
        if (IsAlreadyElevated)
        {
            try
            {
                // Parent directories are created first; only IO and access exceptions become exit
                // code 1, and any other exception propagates.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                await System.IO.File.WriteAllTextAsync(path, content, ct).ConfigureAwait(false);
                return new CommandResult(0, "", "");
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                return new CommandResult(1, "", ex.Message);
            }
        }

        var helper = await EnsureHelperAsync(ct).ConfigureAwait(false);
        if (helper is not null)
        {
            var response = await helper.SendAsync(new HelperRequest
            {
                Op = "write",
                File = path,
                Content = content,
            }, ct).ConfigureAwait(false);
            if (response.Ok || response.Code != 126)
            {
                return response.ToCommandResult();
            }
            // izin diyaloğu iptal → pkexec yoluna düş
        }
        // tee copies stdin into the file and also echoes it to stdout. Unlike the privileged
        // branch, it does not create parent directories.
        var fromPkexec = await _commands.RunAsync(
            "pkexec",
            ["tee", path],
            ct,
            stdin: content,
            timeout: TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        return MapPkexec(fromPkexec);
    }

    public async Task<CommandResult> WriteSysfsAsync(string path, string value, CancellationToken ct)
    {
        // The same request object serves both branches, so the privileged path runs it in-process
        // under HelperPolicy.Linux() instead of sending it to a helper.
        var request = new HelperRequest { Op = "write-sysfs", File = path, Content = value, TimeoutSeconds = 30 };
        if (IsAlreadyElevated)
        {
            var handled = await HelperServer.HandleAsync(request, HelperPolicy.Linux(), _commands, ct).ConfigureAwait(false);
            return handled.ToCommandResult();
        }
        if (!_helperEnabled)
        {
            return new CommandResult(1, "", L.T("Yetkili yardımcı kapalı (VALLEVAN_YARDIMCI=0); değer yazılmadı."));
        }
        // retryAfterFailure lets an earlier failed start be tried again, since this operation has
        // no pkexec fallback.
        var helper = await EnsureHelperAsync(ct, retryAfterFailure: true).ConfigureAwait(false);
        if (helper is null)
        {
            // A helper that could not be obtained is reported as 126, the code MapPkexec also uses
            // for a refused authorization.
            return new CommandResult(126, "", L.T("Yetki verilmedi."));
        }
        var response = await helper.SendAsync(request, ct).ConfigureAwait(false);
        return response.ToCommandResult();
    }

    public async Task<CommandResult> InstallPackageFileAsync(string path, string sha256, CancellationToken ct)
    {
        var request = new HelperRequest
        {
            Op = "install-deb",
            File = path,
            Sha256 = sha256,
            TimeoutSeconds = 1800,
        };
        if (IsAlreadyElevated)
        {
            var handled = await HelperServer.HandleAsync(request, HelperPolicy.Linux(), _commands, ct).ConfigureAwait(false);
            return handled.ToCommandResult();
        }
        // Bu op yalnızca yardımcı üzerinden gider; kapalı/başlamazsa dokunmadan çıkar.
        if (!_helperEnabled)
        {
            return new CommandResult(1, "", L.T("Yetkili yardımcı kapalı (VALLEVAN_YARDIMCI=0); paket kurulamadı."));
        }
        var helper = await EnsureHelperAsync(ct, retryAfterFailure: true).ConfigureAwait(false);
        if (helper is null)
        {
            return new CommandResult(126, "", L.T("Yetki verilmedi."));
        }
        var response = await helper.SendAsync(request, ct).ConfigureAwait(false);
        return response.ToCommandResult();
    }

    public async Task<CommandResult> RestartServicesAsync(IReadOnlyList<string> units, CancellationToken ct)
    {
        // An empty unit list returns without starting the helper.
        if (units.Count == 0)
        {
            return new CommandResult(0, "", "", false);
        }

        var request = new HelperRequest
        {
            Op = "restart-services",
            Args = units.ToArray(),
            TimeoutSeconds = 900,
        };

        if (IsAlreadyElevated)
        {
            var handled = await HelperServer.HandleAsync(request, HelperPolicy.Linux(), _commands, ct).ConfigureAwait(false);
            return handled.ToCommandResult();
        }

        // Servisler yalnızca yardımcı üzerinden yeniden başlatılır; helper
        // kapalıysa veya açılamıyorsa hiçbir systemctl etkisi yoktur.
        var helper = await EnsureHelperAsync(ct).ConfigureAwait(false);
        if (helper is null)
        {
            // Both cases use exit code 126; only the message tells a disabled helper apart from a
            // refused one.
            return new CommandResult(
                126,
                "",
                _helperEnabled
                    ? L.T("Yetki verilmedi.")
                    : L.T("Yetkili yardımcı kapalı (VALLEVAN_YARDIMCI=0); servisler yeniden başlatılmadı."));
        }

        var response = await helper.SendAsync(request, ct).ConfigureAwait(false);
        return response.ToCommandResult();
    }

    /// <summary>
    /// Leading NAME=VALUE arguments that do not start with "-" fill the dictionary. The first other
    /// argument stops parsing, and it and every later argument go to the command unchanged. Each
    /// assignment splits at its first "=", so "A=b=c" sets A to "b=c", and a repeated name keeps
    /// its last value. For any file other than "env", this returns a null Env and a copy of args.
    /// </summary>
    private static (Dictionary<string, string>? Env, string[] Args) SplitEnv(
        string file, IReadOnlyList<string> args)
    {
        if (file != "env")
        {
            return (null, args.ToArray());
        }

        var env = new Dictionary<string, string>();
        var rest = new List<string>();
        var parsingEnv = true;
        foreach (var a in args)
        {
            if (parsingEnv && a.Contains('=') && !a.StartsWith('-'))
            {
                var i = a.IndexOf('=');
                env[a[..i]] = a[(i + 1)..];
            }
            else
            {
                parsingEnv = false;
                rest.Add(a);
            }
        }
        return (env, rest.ToArray());
    }

    /// <summary>
    /// Returns null when the helper is disabled, or when an earlier start failed and no retry was
    /// asked for. Otherwise it returns a live cached client or starts a new one.
    /// </summary>
    private async Task<HelperClient?> EnsureHelperAsync(CancellationToken ct, bool retryAfterFailure = false)
    {
        if (!_helperEnabled || (_helperFailed && !retryAfterFailure))
        {
            return null;
        }
        // Fast path without the lock; the check is repeated after acquiring the gate because
        // another caller may have started the helper meanwhile.
        var existing = _helper;
        if (existing is not null && existing.IsAlive)
        {
            return _helper;
        }
        // The wait is outside the try block, so a cancelled wait does not release a slot it never
        // held.
        await _startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            existing = _helper;
            if (existing is not null && existing.IsAlive)
            {
                return _helper;
            }
            var launch = _helperLaunch is not null ? _helperLaunch.Invoke() : DefaultLaunch();
            if (launch is null)
            {
                _helperFailed = true;
                return null;
            }
            Log?.Invoke("yetkili yardımcı başlatılıyor: " + launch.FileName + " " + string.Join(' ', launch.ArgumentList));
            // Startup is given three minutes.
            _helper = await HelperClient.StartAsync(launch, TimeSpan.FromMinutes(3), ct, Log).ConfigureAwait(false);
            // A successful start also clears a failure flag left by an earlier attempt.
            _helperFailed = _helper is null;
            return _helper;
        }
        finally
        {
            _startGate.Release();
        }
    }

    // Çalışan ikili tek pkexec isteminden sonra şifresiz yardımcı olarak
    // başlatılır (--yardimci); DOTNET_ROOT pkexec'ten env ile geçirilir.
    private static System.Diagnostics.ProcessStartInfo? DefaultLaunch()
    {
        // A null result here leads EnsureHelperAsync to mark the helper as failed.
        var self = Environment.ProcessPath;
        if (self is null || !CommandRunner.IsAvailable("pkexec"))
        {
            return null;
        }
        var psi = new System.Diagnostics.ProcessStartInfo("pkexec");
        var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        if (string.IsNullOrEmpty(dotnetRoot))
        {
            // pkexec ortamı temizler; kök, çalışma zamanı dizininden
            // (".../shared/Microsoft.NETCore.App/<sür>/") türetilir.
            var runtimeDir = System.Runtime.InteropServices.RuntimeEnvironment
                .GetRuntimeDirectory().TrimEnd('/');
            // Example: "/usr/lib/dotnet/shared/Microsoft.NETCore.App/<ver>/" is trimmed and cut at
            // the match, giving "/usr/lib/dotnet". The "> 0" test rejects a match at the start,
            // which would give an empty root.
            var sharedIndex = runtimeDir.IndexOf("/shared/Microsoft.NETCore.App", StringComparison.Ordinal);
            if (sharedIndex > 0)
            {
                dotnetRoot = runtimeDir[..sharedIndex];
            }
        }
        if (!string.IsNullOrEmpty(dotnetRoot))
        {
            // The result is "pkexec env DOTNET_ROOT=<root> <self> --yardimci --dil en|tr"; without
            // a root, the env wrapper is omitted.
            psi.ArgumentList.Add("env");
            psi.ArgumentList.Add("DOTNET_ROOT=" + dotnetRoot);
        }
        psi.ArgumentList.Add(self);
        psi.ArgumentList.Add("--yardimci");
        psi.ArgumentList.Add("--dil");
        // The helper gets the current L language setting, "en" or "tr".
        psi.ArgumentList.Add(L.IsEnglish ? "en" : "tr");
        return psi;
    }

    private async Task<CommandResult> PkexecAsync(
        string file,
        IReadOnlyList<string> args,
        CancellationToken ct,
        TimeSpan? timeout)
    {
        if (!CommandRunner.IsAvailable("pkexec"))
        {
            // 127 is used when pkexec itself cannot be found.
            return new CommandResult(127, "", L.T("pkexec bulunamadı; yetki yükseltilemiyor."));
        }

        var result = await _commands.RunAsync(
            "pkexec",
            [file, .. args],
            ct,
            timeout: timeout ?? TimeSpan.FromMinutes(10)).ConfigureAwait(false);
        return MapPkexec(result);
    }

    /// <summary>
    /// Only StdErr is replaced and the exit code is kept. 126 gets the cancellation message; 127
    /// gets the not-granted message when StdErr contains "Not authorized" (case-insensitive) or is
    /// empty; every other result passes through unchanged.
    /// </summary>
    private static CommandResult MapPkexec(CommandResult r) => r.ExitCode switch
    {
        126 => r with { StdErr = L.T("Yetki isteği iptal edildi.") },
        127 when r.StdErr.Contains("Not authorized", StringComparison.OrdinalIgnoreCase)
            || r.StdErr.Length == 0
            => r with { StdErr = L.T("Yetki verilmedi.") },
        _ => r,
    };

    public async ValueTask DisposeAsync()
    {
        if (_helper is not null)
        {
            await _helper.DisposeAsync().ConfigureAwait(false);
        }
        // _helperFailed is left unchanged, so a later call can still start a new helper after
        // disposal.
        _helper = null;
    }
}
