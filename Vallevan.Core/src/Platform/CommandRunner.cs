using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Platform;

public sealed record CommandResult(int ExitCode, string StdOut, string StdErr, bool TimedOut = false)
{
    /// <summary>
    /// A timed-out run counts as a failure even if an exit code of 0 was recorded.
    /// </summary>
    public bool Success => ExitCode == 0 && !TimedOut;

    public string ErrorSummary
    {
        get
        {
            if (TimedOut) return L.T("Komut zaman aşımına uğradı.");
            // Stderr wins when it has any visible text; otherwise the last stdout lines serve as
            // the message.
            string text = !string.IsNullOrWhiteSpace(StdErr) ? StdErr : StdOut;
            var logicalLines = new List<string>();
            foreach (var rawLine in text.Replace("\r", "").Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(rawLine)) continue;
                // A line starting with whitespace continues the previous one, so a wrapped message
                // is joined back with single spaces.
                if (logicalLines.Count > 0 && char.IsWhiteSpace(rawLine[0]))
                {
                    logicalLines[^1] += " " + rawLine.Trim();
                }
                else
                {
                    logicalLines.Add(rawLine.Trim());
                }
            }
            // The last "error:" (any case) or "E:" (exact case) line is preferred; failing that,
            // the last non-blank line is used.
            string? line = logicalLines.LastOrDefault(l =>
                l.StartsWith("error:", StringComparison.OrdinalIgnoreCase) ||
                l.StartsWith("E:", StringComparison.Ordinal)) ??
                logicalLines.LastOrDefault();
            return string.IsNullOrEmpty(line) ? L.T($"Komut {ExitCode} koduyla bitti.") : line;
        }
    }

    /// <summary>
    /// Handles both LF and CRLF output and drops empty lines, so a trailing newline adds no entry.
    /// </summary>
    public IEnumerable<string> StdOutLines =>
        StdOut.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0);
}

/// <summary>
/// Tüm dış komutlar ArgumentList üzerinden geçirilir — string birleştirerek
/// kabuk çağırmak yok. Kullanıcının serbest metni (servis adı, yürütülebilir
/// yol...) hiçbir zaman betik enjeksiyonuna yol açmaz.
/// </summary>
public sealed class CommandRunner
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Çalıştırılamama her zaman sonuca dönüştürülür — exception fırlatmaz.
    /// Zaman aşımında işlem ağacı öldürülür ve TimedOut işaretlenir.
    /// </summary>
    public async Task<CommandResult> RunAsync(
        string file,
        IReadOnlyList<string> args,
        CancellationToken ct,
        TimeSpan? timeout = null,
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null,
        string? stdin = null,
        Func<StreamReader, Task>? onStdOut = null,
        Func<StreamReader, Task>? onStdErr = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = file,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = stdin is not null,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (string arg in args)
            psi.ArgumentList.Add(arg);
        if (workingDirectory is not null) psi.WorkingDirectory = workingDirectory;
        if (environment is not null)
            foreach ((string key, string value) in environment)
                psi.Environment[key] = value;

        using var proc = new System.Diagnostics.Process { StartInfo = psi };
        try
        {
            proc.Start();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // 127 matches the shell's "command not found" code, and the failure is reported in
            // StdErr instead of being thrown.
            return new CommandResult(127, "", L.T($"Komut başlatılamadı: {file} ({e.Message})"), false);
        }

        // Both pipes are drained before waiting for exit; if the child filled an unread buffer, it
        // would block and never exit.
        // A stream given to a callback is read by the callback as it comes; its text is not collected.
        Task<string> stdoutTask = onStdOut is null ? proc.StandardOutput.ReadToEndAsync(ct) : Pump(onStdOut, proc.StandardOutput);
        Task<string> stderrTask = onStdErr is null ? proc.StandardError.ReadToEndAsync(ct) : Pump(onStdErr, proc.StandardError);
        // Linking to ct lets one wait cover both the timeout and cancellation by the caller.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout ?? DefaultTimeout);
        if (stdin is not null)
        {
            // Stdin is closed after writing so a child that reads until end of input can finish. A
            // child that closed its end, or a write still blocked at the deadline, ends the write;
            // the wait below then reports the exit or the timeout.
            try
            {
                await proc.StandardInput.WriteAsync(stdin.AsMemory(), deadline.Token).ConfigureAwait(false);
                proc.StandardInput.Close();
            }
            catch (Exception e) when (e is IOException or OperationCanceledException) { }
        }

        bool timedOut = false;
        string stdout;
        string stderr;

        try
        {
            await proc.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // If ct is not cancelled, the linked token must have fired because of the deadline, so
            // this is a timeout.
            timedOut = !ct.IsCancellationRequested;
            // The whole tree is killed so grandchildren do not keep running; failures such as the
            // process having already exited are ignored.
            try { proc.Kill(entireProcessTree: true); } catch { }
            // Caller cancellation propagates as an exception, but only after the process tree has
            // been killed.
            if (ct.IsCancellationRequested) throw;
        }

        // Read errors, for example after a kill, become empty output so a result is always
        // returned.
        try { stdout = await stdoutTask.ConfigureAwait(false); } catch { stdout = ""; }
        try { stderr = await stderrTask.ConfigureAwait(false); } catch { stderr = ""; }
        return new CommandResult(
            timedOut ? -1 : SafeExitCode(proc), stdout, stderr, timedOut);
    }

    public Task<CommandResult> RunAsync(
        string file, CancellationToken ct, params string[] args) =>
        RunAsync(file, args, ct);

    private static async Task<string> Pump(Func<StreamReader, Task> reader, StreamReader stream)
    {
        await reader(stream).ConfigureAwait(false);
        return "";
    }

    private static int SafeExitCode(System.Diagnostics.Process p)
    {
        try { return p.ExitCode; } catch { return -1; }
    }

    public static bool IsAvailable(string file) => FindInPath(file) is not null;

    /// <summary>
    /// Mutlak yol verilmişse doğrudan kontrol edilir, değilse PATH'te aranır.
    /// Bulunamazsa null.
    /// </summary>
    public static string? FindInPath(string file)
    {
        // A rooted path is never looked up in PATH; it only has to exist.
        if (Path.IsPathRooted(file))
            return File.Exists(file) ? file : null;

        string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Outside Windows the single empty extension means the bare name is tried.
        string[] pathext = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];

        foreach (string dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (string ext in pathext)
            {
                string candidate = Path.Combine(dir,
                    file + (file.EndsWith(ext, StringComparison.OrdinalIgnoreCase) ? "" : ext));
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }
}
