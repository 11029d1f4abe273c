using System.IO;
using System.Text.Json.Nodes;

namespace Vallevan.NativeHost;

/// <summary>
/// Where the native host records when a browser last reached it and which extension it was.
/// Best effort throughout: a stamp that cannot be written is never an error.
/// </summary>
public static class ConnectionStamp
{
    /// <summary>
    /// Not re-written while the existing stamp is younger than this.
    /// </summary>
    private static readonly TimeSpan Throttle = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The stamp's place. <c>VALLEVAN_TARAYICI_DAMGASI</c> overrides it, and setting it to <c>-</c>
    /// switches the stamping off.
    /// </summary>
    public static string? DefaultPath()
    {
        var over = Environment.GetEnvironmentVariable("VALLEVAN_TARAYICI_DAMGASI");
        // An empty variable counts as unset. Only the exact value "-" switches stamping off; any
        // other value is used as the path.
        if (over is { Length: > 0 }) return over == "-" ? null : over;
        // Core's AppPaths.ConfigDir + BrowserIntegrationPaths.StampFile, where the App reads the stamp.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        // Without an application data folder there is no place for the stamp, so stamping is
        // off.
        return string.IsNullOrEmpty(appData)
            ? null
            : Path.Combine(appData, OperatingSystem.IsWindows() ? "Vallevan" : "vallevan", "tarayici", "son-baglanti.json");
    }

    /// <summary>
    /// The extension that sent this message. Chromium passes <c>chrome-extension://&lt;id&gt;/</c> as an
    /// argument; Firefox passes the manifest path followed by the extension's id.
    /// </summary>
    public static string? CallerOrigin(IReadOnlyList<string> args)
    {
        // The first Chromium origin found among the arguments wins, wherever it appears, and is
        // returned with its original casing.
        foreach (var a in args)
            if (a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase)) return a;
        // The Firefox form is recognised only when the first argument ends in ".json". The second
        // argument is accepted if it is 1 to 255 characters long.
        if (args.Count >= 2 && args[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            var idLength = args[1].Length;
            if (idLength > 0 && idLength < 256) return "firefox:" + args[1];
        }
        return null;
    }

    /// <summary>
    /// Sets the stamp to now and to who asked, unless one younger than the throttle already exists.
    /// Returns whether it was written. The write is to a name of its own and then replaces, so a reader
    /// asking at the same instant as a writer sees the old stamp or the new one and never half a line.
    /// </summary>
    public static bool TryTouch(string? path, string? origin, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // Throttling goes by the file's write time, not by the "zaman" value inside it.
            if (File.Exists(path) && now - File.GetLastWriteTimeUtc(path) < Throttle) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An unknown origin is written as a JSON null.
            var o = new JsonObject { ["zaman"] = now.ToUniversalTime().ToString("O"), ["kaynak"] = origin };
            // The temporary file is a sibling of the target, so the move replaces the target
            // within the same folder.
            var temp = path + ".yeni";
            File.WriteAllText(temp, o.ToJsonString());
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are swallowed; any other exception reaches the caller.
            return false;
        }
    }
}
