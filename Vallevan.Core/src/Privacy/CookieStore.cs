/*
 * Reads per-host cookie counts from a Chromium or Firefox cookie database and deletes every host's
 * cookies except those the keep-domain filter retains. ReadHosts opens the file read-only; if the
 * browser holds it busy or locked, it reads a temporary copy instead. Preview turns those counts
 * into totals and a sorted host list without changing anything. DeleteExcept repeats the read
 * inside a write transaction and deletes host by host. It relies on the same
 * CookieFilter.Partition split as Preview, so the preview and the deletion agree on which hosts
 * go.
 */
using System.Runtime.InteropServices;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Privacy;

/// <summary>
/// Çerez veritabanlarındaki sitelere göre silinenler + istisna sayısı.
///
/// Bilerek GÖSTERİLMEZ: çerez değerleri — değer oturum çerezinin KENDİSİ, yani gerçek
/// zararı; bu ekranı ekran görüntüsüyle paylaşan, hasarı değil kimliği sızdırmış olur.
/// </summary>
public sealed record CookiePreview(int DeleteCount, int KeepCount,
    IReadOnlyList<string> DeleteHosts)
{
    /// <summary>Önizleme metni: silinecek ve istisnada kalacak çerez sayıları ile
    /// yeniden giriş uyarısı.</summary>
    public string Describe(IReadOnlyCollection<string> keepDomains) =>
        L.T($"{DeleteCount} çerez silinir, istisnadaki sitelerin {KeepCount} çerezi kalır " +
        $"({string.Join(", ", keepDomains)}).") + " " +
        L.T("Silinenlerin sitelerinde yeniden giriş yapmanız gerekir.");
}

/// <summary>
/// Deleted adds up the row counts SQLite reports for each DELETE. Kept adds up the cookies of the
/// hosts in the keep half. KeptHosts is that half as Partition returned it, not normalized.
/// </summary>
public sealed record CookieCleanResult(int Deleted, int Kept,
    IReadOnlyList<string> KeptHosts);

/// <summary>
/// Tarayıcı çerez veritabanlarını (Chromium ve Firefox) okur; istisnadaki sitelerin
/// çerezleri dışındaki tüm çerezleri siler.
/// </summary>
public static class CookieStore
{
    /// <summary>
    /// Any kind other than Chromium gets the Firefox table and column names.
    /// </summary>
    public static string TableOf(CookieDbKind kind) =>
        kind == CookieDbKind.Chromium ? "cookies" : "moz_cookies";

    public static string HostColumnOf(CookieDbKind kind) =>
        kind == CookieDbKind.Chromium ? "host_key" : "host";

    /// <summary>
    /// Table and column names come only from the two fixed mappings above, so only the host value
    /// in DeleteSql needs binding; it goes in as parameter ?1.
    /// </summary>
    public static string CountSql(CookieDbKind kind) =>
        $"SELECT {HostColumnOf(kind)}, COUNT(*) FROM {TableOf(kind)} GROUP BY {HostColumnOf(kind)}";

    public static string DeleteSql(CookieDbKind kind) =>
        $"DELETE FROM {TableOf(kind)} WHERE {HostColumnOf(kind)} = ?1";

    /// <summary>
    /// The copy fallback only catches busy or locked errors. A missing library, a corrupt file or
    /// an unrecognized schema still throws to the caller.
    /// </summary>
    public static IReadOnlyList<CookieHostCount> ReadHosts(string path, CookieDbKind kind)
    {
        try
        {
            using var db = SqliteDatabase.Open(path, readOnly: true);
            return ReadHosts(db, kind);
        }
        catch (SqliteException ex) when (ex.IsLocked)
        {
            return ReadFromCopy(path, kind);
        }
    }

    public static CookiePreview Preview(string path, CookieDbKind kind,
        IReadOnlyCollection<string> keepDomains) =>
        Preview(ReadHosts(path, kind), keepDomains);

    public static CookiePreview Preview(IReadOnlyList<CookieHostCount> hosts,
        IReadOnlyCollection<string> keepDomains)
    {
        // Example: hosts "a.com" with 5 cookies and "b.com" with 2. If Partition puts only "a.com"
        // in the delete half, DeleteCount is 5 and KeepCount is 7 − 5 = 2. Any host missing from
        // the delete half counts as kept.
        var (deleteHosts, _) = CookieFilter.Partition(hosts.Select(h => h.Host), keepDomains);
        var deleteSet = new HashSet<string>(deleteHosts, StringComparer.Ordinal);
        var deletable = hosts.Where(h => deleteSet.Contains(h.Host)).ToList();
        int delete = deletable.Sum(h => h.Count);
        // Hosts are listed largest first, ties in ordinal order. Distinct keeps the first
        // occurrence, so hosts that normalize to the same name appear once, at the rank of the
        // larger one.
        return new CookiePreview(delete, hosts.Sum(h => h.Count) - delete,
            deletable.OrderByDescending(h => h.Count).ThenBy(h => h.Host, StringComparer.Ordinal)
                     .Select(h => CookieFilter.NormalizeHost(h.Host)).Distinct(StringComparer.Ordinal).ToList());
    }

    private static IReadOnlyList<CookieHostCount> ReadHosts(SqliteDatabase db, CookieDbKind kind)
    {
        EnsureTable(db, kind);

        // SQLite returns COUNT(*) as text, so it is parsed here; a value that fails to parse
        // counts as 0. Rows with a NULL host are dropped.
        return db.Query(CountSql(kind))
            .Where(r => r[0] is not null)
            .Select(r => new CookieHostCount(r[0]!, int.TryParse(r[1], out var n) ? n : 0))
            .ToList();
    }

    private static IReadOnlyList<CookieHostCount> ReadFromCopy(string path, CookieDbKind kind)
    {
        // A fresh directory per call means CreateNew in CopyShared cannot collide with an earlier
        // copy.
        var copyDir = Directory.CreateTempSubdirectory("vallevan-cerez-");

        try
        {
            var setAside = Path.Combine(copyDir.FullName, Path.GetFileName(path));

            CopyShared(path, setAside);

            // The journal files travel with the copy so that it reflects changes the browser has
            // not yet merged into the main file.
            foreach (var suffix in new[] { "-wal", "-journal" })
            {
                if (File.Exists(path + suffix)) CopyShared(path + suffix, setAside + suffix);
            }

            // Opened writable so SQLite can use the copied -wal or -journal beside it. Only the
            // copy is touched.
            using var db = SqliteDatabase.Open(setAside, readOnly: false);
            return ReadHosts(db, kind);
        }
        finally
        {
            // Failing to clean up is ignored, so the count still reaches the caller.
            try { copyDir.Delete(recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* %TEMP% */ }
        }
    }

    private static void CopyShared(string from, string to)
    {
        // ReadWrite and Delete sharing let the file be opened while the browser keeps it open for
        // writing.
        using var source = new FileStream(from, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var dest = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        source.CopyTo(dest);
    }

    /// <summary>Atomic: the whole deletion is ONE transaction — none or all. Only hosts
    /// outside the kept domains are deleted.</summary>
    public static CookieCleanResult DeleteExcept(string path, CookieDbKind kind,
        IReadOnlyCollection<string> keepDomains)
    {
        using var db = SqliteDatabase.Open(path, readOnly: false);
        EnsureTable(db, kind);
        // secure_delete makes SQLite overwrite deleted content instead of only unlinking it.
        db.Execute("PRAGMA secure_delete = ON;");
        // IMMEDIATE takes the write lock before the host list is read, so the list and the
        // deletions see the same data. A browser holding the lock makes this throw after the busy
        // timeout; there is no copy fallback here.
        db.Execute("BEGIN IMMEDIATE;");

        try
        {
            var hosts = ReadHosts(db, kind);
            var (delete, keep) = CookieFilter.Partition(hosts.Select(h => h.Host), keepDomains);

            int deleted = 0;
            foreach (var host in delete)
            {
                deleted += db.ExecuteNonQuery(DeleteSql(kind), host);
            }

            db.Execute("COMMIT;");

            // Counts come from the snapshot read before deletion.
            int kept = hosts.Where(h => keep.Contains(h.Host, StringComparer.Ordinal)).Sum(h => h.Count);
            return new CookieCleanResult(deleted, kept, keep);
        }
        catch
        {
            // A failed ROLLBACK is swallowed so the original exception is the one rethrown.
            try { db.Execute("ROLLBACK;"); } catch (SqliteException) { /* transaction already ended */ }
            throw;
        }
    }

    /// <summary>Schema check: refuses a database whose table for the kind is missing, or
    /// whose table definition lacks the host column that the queries and the DELETE
    /// target.</summary>
    private static void EnsureTable(SqliteDatabase db, CookieDbKind kind)
    {
        var table = TableOf(kind);
        var hostColumn = HostColumnOf(kind);
        var schema = db.Query(
            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = ?1", table);
        // This is an ordinal substring test on the stored CREATE statement, not a column parse.
        // The code −2 gives −2 & 0xFF = 254, so IsLocked is false and ReadHosts does not fall back
        // to a copy.
        if (schema.Count == 0 || schema[0][0] is not { } sql || !sql.Contains(hostColumn, StringComparison.Ordinal))
            throw new SqliteException(-2, L.T($"Tanınmayan çerez veritabanı ({table}.{hostColumn} yok)."));
    }
}
