/*
 * Implements two command-line handlers that return process exit codes. The first runs autonomous
 * care, or shows its status, or installs or removes it through the platform's AutoCare host, using
 * AutoCareStateStore for saved state. The second lists recent change-journal entries, as text or
 * JSON, or undoes a single entry. Exit code 0 means success, 1 means a failed operation or a
 * declined prompt, and 2 means bad input or an unknown command. The journal handler strips its
 * flags from args before acting, and an undo request takes precedence over listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Vallevan.Core.AutoCare;
using Vallevan.Core.Engine;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.Cli;

/// <summary>
/// <c>vallevan</c> komut satırı arayüzü.
/// </summary>
internal static partial class Program
{
    // --- otonom bakım --------------------------------------------------------

    private static async Task<int> RunAutoCareAsync(
        AppPaths paths, CareEngine engine, string verb, CancellationToken ct)
    {
        // Saved state is read through this store, and the run branch reloads it after the runner
        // finishes.
        var store = new AutoCareStateStore(paths);
        var host = engine.Platform.Services.AutoCare;
        switch (verb)
        {
            case null:
            {
                var runner = new AutoCareRunner(engine, store);
                // The carriage return plus ANSI erase-line sequence makes each progress message
                // overwrite the previous one on stderr.
                var progress = new Progress<string>(m =>
                    Console.Error.Write($"\r\u001b[K{m}"));
                var summary = await runner.RunAsync(new AutoCareRunOptions(AutoCareTrigger.Manual, Elevated: Environment.IsPrivilegedProcess), progress, ct);

                // Clears the last progress line so the summary printed to stdout starts on a clean
                // terminal line.
                Console.Error.Write("\r\u001b[K");
                Console.WriteLine(AutoCareTexts.Body(summary));
                // Only modules that touched something are listed; a module with 0 applied and 0
                // failed is skipped.
                foreach (var module in summary.Modules.Where(m => m.Applied + m.Failed > 0))
                {
                    Console.WriteLine(L.T($"   {module.ModuleName}: {module.Applied} uygulandı, " +
                                          $"{module.Failed} yapılamadı, {SizeFormatter.Format(module.BytesFreed)}"));
                }
                foreach (var error in summary.Errors)
                {
                    Console.WriteLine($"   ! {error}");
                }
                // State is reloaded here so the pending list reflects what the runner saved during
                // this run.
                PrintAutoCarePending(store.Load());
                // Any single failure yields exit code 1, even if other actions were applied.
                return summary.Failed > 0 ? 1 : 0;
            }

            case "durum" or "status":
            {
                var state = store.Load();
                // A null from LastRunLine means there is no recorded run, so the fallback text is
                // printed instead.
                Console.WriteLine(AutoCareTexts.LastRunLine(state.LastRun, DateTimeOffset.Now)
                                  ?? L.T("Henüz otonom bakım yapılmadı."));
                // This property pattern is false both when the host is null and when it reports no
                // support.
                if (host is { IsSupported: true })
                {
                    var status = await host.GetStatusAsync(ct);
                    Console.WriteLine(status.Detail ?? "");
                    Console.WriteLine(status.BackgroundRegistered
                        ? L.T("Oturum açılınca Vallevan tepside başlar.")
                        : L.T("Oturum açılınca başlamaz."));
                }
                PrintAutoCarePending(state);
                return 0;
            }

            case "kur" or "setup":
                if (host is not { IsSupported: true })
                {
                    Console.Error.WriteLine(L.T("Bu platformda otonom bakım kurulamaz."));
                    return 1;
                }
                // The background choice comes from the current settings, not from a command-line
                // flag.
                var set = await host.SetUpAsync(engine.Platform.Services.Settings.Current.AutoCareBackground, ct);
                Console.WriteLine(set.Success ? set.StdOut : set.ErrorSummary);
                return set.Success ? 0 : 1;

            // Accepts both the ASCII and the dotted-i spelling, plus the English verb.
            case "kaldir" or "kaldır" or "remove":
                if (host is not { IsSupported: true })
                {
                    Console.Error.WriteLine(L.T("Bu platformda otonom bakım kurulamaz."));
                    return 1;
                }
                var removed = await host.RemoveAsync(ct);
                Console.WriteLine(removed.Success ? removed.StdOut : removed.ErrorSummary);
                return removed.Success ? 0 : 1;
        }

        // Reached for any verb not matched above.
        Console.Error.WriteLine(L.T($"Bilinmeyen otonom bakım komutu: {verb} (durum, kur, kaldir)"));
        return 2;
    }

    // --- değişiklikler -------------------------------------------------------

    private static async Task<int> RunJournalAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        var journal = engine.Journal;
        // List.Remove returns whether the flag was present and removes it, so it turns into a bool
        // and leaves args.
        var asJson = args.Remove("--json");
        var yes = args.Remove("--evet");
        var undoId = TakeOption(args, "--geri-al");
        // The dotted spelling is tried only when the ASCII option yields null.
        var daysText = TakeOption(args, "--gun") ?? TakeOption(args, "--gün");
        var days = 30;
        // Because && binds tighter than ||, this reads (text given and unparsable) or days < 1.
        // Without the option, days stays 30; "0" or "-5" parse but are rejected.
        if (daysText is not null &&
            !int.TryParse(daysText, global::System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out days) || days < 1)
        {
            Console.Error.WriteLine(L.T("--gun pozitif bir tam sayı olmalı."));
            return 2;
        }

        if (undoId is not null)
        {
            // A null result is reported as either no match or an id matching several entries.
            var entry = journal.Find(undoId);
            if (entry is null)
            {
                Console.Error.WriteLine(L.T($"Kayıt bulunamadı ya da kimlik birden çok kayda uyuyor: {undoId} (vallevan-cli degisiklikler)"));
                return 2;
            }

            Console.WriteLine($"{FormatDateTime(entry.At.ToLocalTime())} · {entry.ModuleName} · {entry.Title}");
            // Entries that are already undone get their own message; otherwise the entry's
            // UndoNote or a generic reason is shown.
            if (!entry.CanUndo)
            {
                var note = entry.UndoNote ?? L.T("Vallevan bu değişikliği geri alamaz.");
                Console.Error.WriteLine(entry.IsUndone ? L.T("Bu değişiklik zaten geri alındı.") : L.T($"Geri alınamaz: {note}"));
                return 1;
            }
            if (entry.UndoLowersProtection)
            {
                Console.WriteLine(L.T("Dikkat: bunu geri almak korumayı düşürür (açılan koruma yeniden kapanır)."));
            }
            if (!string.IsNullOrWhiteSpace(entry.UndoNote))
            {
                Console.WriteLine(entry.UndoNote);
            }
            // With --evet, Confirm is short-circuited and never prompts.
            if (!yes && !Confirm(L.T("Geri alınsın mı? [e/H] ")))
            {
                return 1;
            }

            var result = await engine.UndoAsync(entry, ct);
            (result.Success ? Console.Out : Console.Error).WriteLine(result.Message);
            return result.Success ? 0 : 1;
        }

        // The window covers days×24 hours back from now, not whole calendar days.
        var since = DateTimeOffset.UtcNow.AddDays(-days);
        var entries = journal.ReadSince(since);
        if (asJson)
        {
            // Field names are set explicitly, and relaxed escaping keeps non-ASCII text such as
            // Turkish letters unescaped in the output.
            Console.WriteLine(JsonSerializer.Serialize(entries.Select(e => new
            {
                id = e.Id, at = e.At, moduleId = e.ModuleId, moduleName = e.ModuleName,
                findingId = e.FindingId, actionId = e.ActionId, title = e.Title,
                kind = e.Kind.ToString(), success = e.Success, message = e.Message,
                bytes = e.Bytes, reversible = e.Reversible, undoNote = e.UndoNote,
                undoLowersProtection = e.UndoLowersProtection, undoneAt = e.UndoneAt,
                snapshot = e.Snapshot,
            }), new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            return 0;
        }

        if (entries.Count == 0)
        {
            Console.WriteLine(L.T($"Son {days} günde Vallevan bir değişiklik yapmadı."));
            return 0;
        }
        var reversible = entries.Count(e => e.CanUndo);
        Console.WriteLine(L.T($"Son {days} gün: {entries.Count} değişiklik · {reversible} tanesi geri alınabilir ({journal.FilePath})"));
        // Reverses the order from ReadSince, then groups by local calendar date; GroupBy keeps
        // both the groups and their elements in that reversed order.
        foreach (var group in entries.Reverse().GroupBy(e => e.At.ToLocalTime().Date))
        {
            Console.WriteLine();
            Console.WriteLine(group.Key.ToString(L.IsEnglish ? "dddd, MMMM d, yyyy" : "d MMMM yyyy, dddd", L.Culture));
            foreach (var entry in group)
            {
                var undone = entry.UndoneAt is { } at ? at.ToLocalTime().ToString(L.IsEnglish ? "MMM d HH:mm" : "dd.MM HH:mm", L.Culture) : "";
                // Checks run in this order: undone, then failed, then reversible (with or without
                // lowered protection), else not undoable.
                var state = entry.IsUndone ? L.T($"geri alındı {undone}")
                    : !entry.Success ? L.T("başarısız")
                    : entry.Reversible ? entry.UndoLowersProtection ? L.T("geri alınabilir (korumayı düşürür)") : L.T("geri alınabilir")
                    : L.T("geri alınamaz");
                // Module names are cut to 22 characters and left-aligned in a 22-wide column so
                // titles line up.
                Console.WriteLine($"  {entry.At.ToLocalTime():HH:mm}  {entry.Id}  {PathUtil.Ellipsize(entry.ModuleName, 22),-22}  {entry.Title}");
                // The 23-space indent aligns the state with the id column. Failures append their
                // message, and UndoNote is appended only for successful, non-reversible entries
                // that have one.
                Console.WriteLine($"{"",23}{state}{(entry.Success ? "" : ": " + entry.Message)}{(entry.Reversible || !entry.Success || entry.UndoNote is null ? "" : " — " + entry.UndoNote)}");
            }
        }
        Console.WriteLine();
        // Tells the user how to pass an id shown above to the undo option.
        Console.WriteLine(L.T("Geri almak için: vallevan-cli degisiklikler --geri-al <kimlik>"));
        return 0;
    }
}
