/*
 * Prints each paired phone's latest summary and the local-network link status, removes one
 * pairing, or dumps the raw summary data as JSON. Run gets the PhonesModule from the platform and
 * does all its work through that module's store. Flags are pulled out of args first. Removal is
 * handled before anything else and returns, then JSON output returns before the text report. Exit
 * codes are 0 for success, 1 for no module, no match or a declined prompt, and 2 for a missing
 * argument.
 */
using System.Text.Json;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.PhoneLink;
using Vallevan.Core.Platform;
using Vallevan.Core.Util;

namespace Vallevan.Cli;

/// "vallevan-cli telefonlar" — bilgisayarla eşli telefonların en son özetini ve yerel ağ
/// bağlantısının durumunu basar. Masaüstü uygulamasındaki Araçlar › Telefonlarım'ın CLI
/// karşılığı; veriyi aynı PhoneStore'dan okur.
/// "--gecmis" özet geçmişini de basar; "--evet" onay sorusunu geçer; "--kaldır <kimlik>"
/// eşlemeyi ve saklanan özetleri siler; "--json" ham özet verisini basar.
internal static class PhonesCommand
{
    public static int Run(IPlatform platform, List<string> args)
    {
        var module = platform.Modules.OfType<PhonesModule>().FirstOrDefault();
        if (module is null) { Console.Error.WriteLine(L.T("Bu platformda Telefonlarım yok.")); return 1; }
        var store = module.Store;
        bool json = args.Remove("--json");
        // The non-short-circuit | runs both Remove calls, so both spellings are stripped from args
        // even when the first one is present.
        bool history = args.Remove("--gecmis") | args.Remove("--geçmiş");
        bool yes = args.Remove("--evet");
        // Takes the ASCII spelling's index if present, else the other spelling's, which is -1 when
        // neither appears. The other flags were already removed, so removeIdx + 1 is the value
        // that follows it.
        int removeIdx = args.IndexOf("--kaldir") is >= 0 and var a ? a : args.IndexOf("--kaldır");
        var loadNote = store.LoadNote;
        if (loadNote is not null) Console.Error.WriteLine(loadNote);

        if (removeIdx >= 0)
        {
            if (removeIdx + 1 >= args.Count)
            {
                Console.Error.WriteLine(L.T("Kaldırılacak telefonun kimliği ya da adı gerekli: vallevan-cli telefonlar --kaldir <kimlik|ad>"));
                return 2;
            }
            var phone = store.Find(args[removeIdx + 1]);
            if (phone is null) { Console.Error.WriteLine(L.T($"Telefon bulunamadı (ya da birden çok eşleşme var): {args[removeIdx + 1]}")); return 1; }
            // --evet skips the prompt. A declined prompt returns 1 and deletes nothing.
            if (!yes && !Program.Confirm(L.T($"{phone.Name} ({phone.Id}) eşlemesi ve saklanan {phone.Snapshots.Count} özet silinsin mi? [e/H] "))) { Console.WriteLine(L.T("Vazgeçildi.")); return 1; }
            store.Remove(phone.Id);
            Console.WriteLine(L.T($"Kaldırıldı: {phone.Name}. Telefonda da Ayarlar › Bilgisayara gönder › Eşlemeyi kaldır'a basın."));
            return 0;
        }

        var phones = store.Phones;
        if (json)
        {
            Console.WriteLine(JsonSerializer.Serialize(phones.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                pairedAt = p.PairedAt,
                snapshots = (history ? p.Snapshots : p.Snapshots.TakeLast(1)).Select(s => new { receivedAt = s.ReceivedAt, snapshot = s.Snapshot }),
            }), new JsonSerializerOptions(PhoneSnapshotJson.WriteOptions) { WriteIndented = true }));
            return 0;
        }
        Console.WriteLine(platform.Services.Settings.Current.PhoneLinkEnabled
            ? L.T($"Telefonlarım (yerel ağ): açık · port {PhoneLinkService.SanitizePort(platform.Services.Settings.Current.PhoneLinkPort)} (masaüstü uygulaması açıkken dinlenir)")
            : L.T("Telefonlarım (yerel ağ): kapalı (Ayarlar › Telefonlarım)"));
        if (phones.Count == 0)
        {
            Console.WriteLine(L.T("Eşli telefon yok. Eşleme masaüstü uygulamasında: Araçlar › Telefonlarım › Eşleme kodu oluştur."));
            return 0;
        }
        // Captured once so every relative time in the report is measured from the same moment.
        var now = DateTimeOffset.Now;
        foreach (var phone in phones)
        {
            Console.WriteLine();
            Console.WriteLine(L.T($"{phone.Name}  [{phone.Id}] · eşlendi {Program.FormatDate(phone.PairedAt.ToLocalTime())}"));
            if (phone.Latest is not { } latest) { Console.WriteLine(L.T("  Henüz özet gelmedi.")); continue; }
            Console.WriteLine(L.T($"  Son özet {TimeFormatter.Relative(latest.ReceivedAt, now)} ({Program.FormatDateTime(latest.ReceivedAt.ToLocalTime())})"));
            foreach (var line in PhoneReport.Lines(latest.Snapshot, now)) Console.WriteLine("  " + line);
            // History is printed only when there are two or more snapshots.
            if (history && phone.Snapshots.Count > 1)
            {
                Console.WriteLine(L.T("  Geçmiş (en yeni başta):"));
                // AsEnumerable makes this LINQ's Reverse, which yields newest first without
                // reordering the stored collection.
                foreach (var item in phone.Snapshots.AsEnumerable().Reverse()) Console.WriteLine("    " + PhoneReport.HistoryLine(item));
            }
        }
        return 0;
    }
}
