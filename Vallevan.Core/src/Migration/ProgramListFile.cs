/*
 * Stores ProgramList objects as indented camelCase JSON and reads them back, reporting the
 * expected failures as localized messages. Read checks that the file exists and its size before
 * loading any text, then hands the text to Parse. Parse rejects a wrong format marker, a newer
 * version or an unknown operating system. It then caps, normalizes, filters and deduplicates the
 * program entries in place and collects warnings. The result carries either a list or an error,
 * plus any warnings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Migration;

/// <summary>Okumanın sonucu — <see cref="List"/> yoksa <see cref="Error"/> neden geçersiz olduğunu söyler.</summary>
public sealed record ProgramListReadResult(
    ProgramList? List, string? Error, IReadOnlyList<string> Warnings);

/// <summary><see cref="ProgramList"/>'in diskteki hâli.</summary>
public static class ProgramListFile
{
    /// <summary>Okunabilecek en büyük liste dosyası. Daha büyük bir dosya, çözerken belleği
    /// doldurmasın diye baştan reddedilir.</summary>
    public const long MaxBytes = 8L * 1024 * 1024;

    /// <summary>Bir listeden alınan en fazla program; fazlası atılır ve uyarı verilir.</summary>
    public const int MaxPrograms = 5_000;

    /// <summary>Dosya uzantısı.</summary>
    public const string Extension = "json";

    /// <summary>Seçim penceresindeki dosya türü adı.</summary>
    public static string FileTypeName => L.T("Vallevan program listesi");

    /// <summary>Önerilen dosya adı: <c>vallevan-programlar-fedora-2026-08-21.json</c>.</summary>
    public static string SuggestedFileName(ProgramList list, DateTimeOffset now)
        => $"vallevan-programlar-{(list.DistroId ?? list.Os).ToLowerInvariant()}-{now:yyyy-MM-dd}.{Extension}";

    /// <summary>Diske yazma ve okumada kullanılan ayarlar.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        // Elle düzenlenmiş dosyada özellik adlarının büyük/küçük harfi önemsenmez.
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Listeyi JSON olarak yazar: önce geçici dosyaya, sonra gerçek ada taşınarak — yarım yazılmış bir dosya kalmaz.</summary>
    public static async Task WriteAsync(ProgramList list, string path, CancellationToken ct)
    {
        // The temp file sits beside the target, so the move is a rename. If writing throws or is
        // cancelled, the target keeps its old content.
        var tmp = path + ".yaziliyor";
        await File.WriteAllTextAsync(tmp, Serialize(list), ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Listeyi JSON metnine çevirir (<see cref="Options"/>).</summary>
    public static string Serialize(ProgramList list) => JsonSerializer.Serialize(list, Options);

    /// <summary>Dosyadan okur.</summary>
    public static ProgramListReadResult Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new(null, L.T("Dosya bulunamadı."), []);
            // The limit is 8 MiB (8,388,608 bytes), checked before reading, so a larger file is
            // never loaded.
            if (info.Length > MaxBytes) return new(null, L.T("Dosya bir program listesi için fazla büyük."), []);

            return Parse(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Literal length 17 matches "Dosya okunamadı: ". The catalog key becomes "Dosya
            // okunamadı: {0}", and the system message is passed as the argument.
            var msg = new LocalizedFormat(17, 1);
            msg.AppendLiteral("Dosya okunamadı: ");
            msg.AppendFormatted(exception.Message);
            return new(null, L.T(ref msg), []);
        }
    }

    /// <summary>Metni okur ve doğrular; <see cref="Read"/> bunu kullanır.</summary>
    public static ProgramListReadResult Parse(string json)
    {
        ProgramList? parsed;
        try { parsed = JsonSerializer.Deserialize<ProgramList>(json, Options); }
        catch (JsonException exception)
        {
            // The catalog key is "Dosya okunamadı (geçerli bir JSON değil): {0}", with the parser
            // message as the argument.
            var msg = new LocalizedFormat(42, 1);
            msg.AppendLiteral("Dosya okunamadı (geçerli bir JSON değil): ");
            msg.AppendFormatted(exception.Message);
            return new(null, L.T(ref msg), []);
        }

        // The marker is compared case-sensitively, unlike property names.
        if (parsed is null || parsed.Format != "vallevan-programlar")
            return new(null, L.T("Bu bir Vallevan program listesi değil."), []);
        // Only versions above 1 are rejected; 1 and any lower value pass.
        if (parsed.Version > 1)
            return new(null, L.T("Bu liste Vallevan'ın daha yeni bir sürümüyle yazılmış; önce Vallevan'ı güncelleyin."), []);
        // The operating system must be exactly lowercase "linux" or "windows".
        if (parsed.Os is not ("linux" or "windows"))
            return new(null, L.T("Listenin işletim sistemi tanınmadı."), []);

        var warnings = new List<string>();
        // A missing program array is treated as empty.
        var programs = parsed.Programs ?? [];
        // The cap applies before cleaning, so invalid entries still count. With 6000 entries the
        // warning reads "Liste 6000 program içeriyor; ilk 5000 tanesi alındı." and the first 5000
        // are kept.
        if (programs.Count > MaxPrograms)
        {
            var msg = new LocalizedFormat(44, 2);
            msg.AppendLiteral("Liste ");
            msg.AppendFormatted(programs.Count);
            msg.AppendLiteral(" program içeriyor; ilk ");
            msg.AppendFormatted(MaxPrograms);
            msg.AppendLiteral(" tanesi alındı.");
            warnings.Add(L.T(ref msg));
            programs = [.. programs.Take(MaxPrograms)];
        }

        // Girdiler temizlenir; geçersiz adlı ya da bilinmeyen kaynaklı olanlar atlanır, aynı anahtar bir kez alınır.
        var kept = new List<ProgramEntry>();
        // For each Key, the first entry wins; later duplicates are dropped silently.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unknown = new List<string>();
        foreach (var e in programs)
        {
            if (e is null) continue;
            // A null source becomes empty and is lowercased. Blank optional fields become null.
            e.Source = (e.Source ?? "").Trim().ToLowerInvariant();
            e.Id = (e.Id ?? "").Trim();
            e.Origin = string.IsNullOrWhiteSpace(e.Origin) ? null : e.Origin.Trim();
            e.Channel = string.IsNullOrWhiteSpace(e.Channel) ? null : e.Channel.Trim();
            e.Version = string.IsNullOrWhiteSpace(e.Version) ? null : e.Version.Trim();

            // A long id is shown by its first 60 characters plus "…" in the warning.
            if (!PackageNames.IsValid(e)) { unknown.Add(e.Id.Length > 60 ? e.Id[..60] + "…" : e.Id); continue; }
            if (seen.Add(e.Key)) kept.Add(e);
        }
        if (unknown.Count > 0)
        {
            var msg = new LocalizedFormat(63, 2);
            // The warning gives the full count but names only five; with 7 skipped it shows "7"
            // and five ids followed by "…".
            msg.AppendFormatted(unknown.Count);
            msg.AppendLiteral(" girdi geçersiz adı ya da bilinmeyen kaynağı yüzünden atlandı: ");
            msg.AppendFormatted(string.Join(", ", unknown.Take(5)) + (unknown.Count > 5 ? "…" : ""));
            warnings.Add(L.T(ref msg));
        }
        parsed.Programs = kept;
        // Manual items without a name are dropped and capped at MaxPrograms; blank notes are
        // dropped and notes are capped at 50.
        parsed.Manual = [.. (parsed.Manual ?? [])
            .Where(m => m is not null && !string.IsNullOrWhiteSpace(m.Name)).Take(MaxPrograms)];
        parsed.Notes = [.. (parsed.Notes ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).Take(50)];

        return new(parsed, null, warnings);
    }
}
