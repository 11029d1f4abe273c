/*
 * Runs the process as a helper. RunAsync applies an optional language flag and switches the
 * console streams to UTF-8. It notes on stderr whether the process is privileged, then hands stdin
 * and stdout to the helper server under the Linux policy and returns the server's exit code.
 */
using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Platform.Elevation;

namespace Vallevan.Linux;

/// <summary>
/// Uygulamanın <c>--yardimci</c> ile başlatılan yardımcı modu. Komutları
/// standart giriş/çıkış üzerinden alıp yanıtlayan yardımcı sunucuyu çalıştırır.
/// </summary>
public static class HelperMode
{
  public const string AppSwitch = "--yardimci";
  public const string CliCommand = "yardimci";

  /// <summary>
  /// Only the first argument counts, so an empty array or a switch in any later position returns
  /// false.
  /// </summary>
  public static bool IsRequested(string[] args)
    => args.Length > 0 && (args[0] == AppSwitch || args[0] == CliCommand);

  public static async Task<int> RunAsync(string[] args = null, CancellationToken ct = default)
  {
    string lang = null;
    if (args is not null)
    {
      LanguageSelection.ExtractFlag(args, out lang);
      if (lang is not null)
        LanguageSelection.ApplyToProcess(null, lang);
    }

    Console.OutputEncoding = Encoding.UTF8;
    Console.InputEncoding = Encoding.UTF8;

    // Teşhis: yetkili mi çalıştığımız stderr'e yazılır.
    Console.Error.WriteLine(
      Environment.IsPrivilegedProcess
        ? "[yardımcı] root olarak hazır"
        : "[yardımcı] UYARI: yetkisiz çalışıyor (deneme kipi)");

    return await HelperServer
      .RunAsync(Console.In, Console.Out, HelperPolicy.Linux(), new CommandRunner(), ct)
      .ConfigureAwait(false);
  }
}
