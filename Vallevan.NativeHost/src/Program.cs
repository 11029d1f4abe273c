using System.Reflection;
using System.Text.Json.Nodes;
namespace Vallevan.NativeHost;

/// <summary>
/// Entry point for the Vallevan browser extension's native messaging host.
/// </summary>
/// <remarks>
/// *Surum* / *Version* is the only flag, and only when it is the single argument: print the
/// version to stdout and exit. Otherwise the browser starts this process over stdio.
/// Running it from a terminal ends at the interactive-use guard (exit code 2), so it never
/// waits on a keyboard for input.
/// </remarks>
public static class Program
{
  /// <summary>The native messaging host's process entry point: parses arguments and runs a session.</summary>
  /// <param name="args">Command-line arguments: a single *Surum* / *Version* flag, or what the browser passes.</param>
  /// <returns>The exit code that ends the session.</returns>
  public static async Task<int> Main(string[] args)
  {
    var version = Version;
    // The `or` pattern covers both spellings, and the flag counts only when it is the sole
    // argument, so browser-passed arguments never match it.
    if (args.Length == 1 && args[0] is "--surum" or "--version")
    {
      // Only the version flag writes to stdout by hand; in a normal session stdout carries the
      // native messaging replies.
      Console.WriteLine(version);
      return 0;
    }

    // Native messaging delivers JSON over stdin. Being started by a person instead would
    // block waiting on a terminal's keyboard, so check whether input is redirected.
    if (!Console.IsInputRedirected)
    {
      Console.Error.WriteLine(
        $"vallevan-nativehost {version}: Vallevan'ın tarayıcı eklentisi için yerel aracı. Tarayıcı tarafından başlatılır; elle çalıştırılmaz.\nVallevan's native messaging host for its browser extension. It is started by the browser, not by hand.");
      // Exit code 2 separates a hand-started run from the version print (0) and from the session's
      // own codes.
      return 2;
    }

    // The origin is read once from the arguments, before the session starts, so every message
    // stamp records the same caller.
    var origin = ConnectionStamp.CallerOrigin(args);
    var stampPath = ConnectionStamp.DefaultPath();
    var channel = new VallevanChannel(
      new VallevanPipeClient(VallevanPipeClient.DefaultPipeName()),
      new VallevanLauncher(null),
      VallevanChannelTimings.Default);

    // Logging goes to stderr because stdout is the message channel; any stray text there would
    // corrupt the reply stream.
    var session = new HostSession(
      channel,
      version,
      log: static line => Console.Error.WriteLine($"[vallevan-nativehost] {line}"),
      onMessage: () => ConnectionStamp.TryTouch(stampPath, origin, DateTimeOffset.UtcNow));

    // Both streams are disposed only after RunAsync has finished with them.
    await using var input = Console.OpenStandardInput();
    await using var output = Console.OpenStandardOutput();
    return await session.RunAsync(input, output, HostSession.DefaultIdleTimeout).ConfigureAwait(false);
  }

  /// <summary>The host's self-reported version.</summary>
  /// <remarks>
  /// Taken from the assembly's <c>AssemblyInformationalVersionAttribute</c>; anything from
  /// the first «<c>+</c>» on is dropped, and «<c>0.0.0</c>» is used when the attribute is missing.
  /// </remarks>
  public static string Version
  {
    get
    {
      var informational = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";
      var plus = informational.IndexOf('+');
      // Everything from the first plus sign on is cut, so "1.4.2+abc123" becomes "1.4.2"; a value
      // with no plus sign is returned whole.
      return plus < 0 ? informational : informational[..plus];
    }
  }
}

/// <summary>Moves one message between the browser-facing half of this host and the Vallevan app's pipe.</summary>
public interface IVallevanChannel
{
  /// <summary>Sends one request to the app and waits for its one reply.</summary>
  /// <param name="request">The request to forward.</param>
  /// <param name="startIfNeeded">Launch the app when its pipe is not present yet.</param>
  /// <param name="ct">Cancels the wait.</param>
  /// <returns>The app's reply, or one this channel answered itself; null when the app could not be reached.</returns>
  Task<JsonObject?> SendAsync(JsonObject request, bool startIfNeeded, CancellationToken ct);
}

/// <summary>Starts the Vallevan app when this host needs it.</summary>
public interface IVallevanLauncher
{
  /// <summary>Launches the Vallevan app; null on success, else a short reason.</summary>
  string? Start();
}
