using System.Globalization;
using System.Text;
using Vallevan.Core.Journal;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Linux.Native;

namespace Vallevan.Linux;

/// <summary>
/// Linux çöp kutusu. Freedesktop.org Trash spesifikasyonuna uyar; masaüstü
/// çöp kutusu uygulaması taşınan öğeleri aynen görür. <c>gio trash</c> bu
/// sözleşmeyi uygulayan süreçtir; gio yoksa ya da başarısız olursa
/// spesifikasyona göre elle taşınır. Çöpten dönüş de aynı kayıtları okur.
/// </summary>
public sealed class FreedesktopTrashService : ITrashService, IRestorableTrash
{
  private readonly AppPaths _paths;
  private readonly CommandRunner _commands;
  private readonly bool _hasGio;
  private readonly string? _trashDirectory;
  private readonly bool _scanTopDirs;

  /// <summary>
  /// <paramref name="trashDirectory"/> ve <paramref name="scanTopDirs"/> test
  /// enjeksiyonu içindir: sınamalar kullanıcının gerçek çöpüne hiç
  /// dokunmadan çöp kutusunu geçici bir dizinden yönetsin diye.
  /// </summary>
  public FreedesktopTrashService(
    AppPaths paths,
    CommandRunner commands,
    string? trashDirectory = null,
    bool? useGio = null,
    bool scanTopDirs = true)
  {
    _paths = paths;
    _commands = commands;
    _trashDirectory = trashDirectory;
    // An explicit useGio lets tests force the manual path; otherwise gio is used only if it is
    // found on this system.
    _hasGio = useGio ?? CommandRunner.IsAvailable("gio");
    _scanTopDirs = scanTopDirs;
  }

  public bool IsAvailable => true;

  public string TrashDirectory
  {
    get
    {
      if (_trashDirectory is not null)
        return _trashDirectory;
      var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
      // An unset or empty XDG_DATA_HOME falls back to ~/.local/share, so the trash is
      // ~/.local/share/Trash.
      var baseDir = string.IsNullOrEmpty(dataHome)
        ? Path.Combine(_paths.Home, ".local", "share")
        : dataHome;
      return Path.Combine(baseDir, "Trash");
    }
  }

  /// <summary>
  /// Önce <c>gio trash --</c> denenir; başarısız olursa ya da gio yoksa
  /// öğe spesifikasyona göre elle taşınır.
  /// </summary>
  public async Task<bool> TryMoveToTrashAsync(string path, CancellationToken ct)
  {
    // Nothing to move; a missing path is reported as failure before gio or the manual path is
    // tried.
    if (!File.Exists(path) && !Directory.Exists(path))
      return false;

    if (_hasGio)
    {
      var result = await _commands.RunAsync("gio", ["trash", "--", path], ct).ConfigureAwait(false);
      // Any gio failure falls through to the manual move, so a path can still be trashed without
      // gio.
      if (result.Success)
        return true;
      // gio başlatılamamış olabilir; spesifikasyonu elle de uygularız.
    }

    return MoveManually(path);
  }

  /// <summary>
  /// Freedesktop Trash spesifikasyonunu elle uygular: dosyayı <c>files/</c>
  /// altına alır, <c>info/</c> altına yüzde kodlanmış yol ve silinme zamanıyla
  /// kaydı yazar. Çöpten dönüş bu kayıttan okuyacak.
  /// </summary>
  public bool MoveManually(string path)
  {
    try
    {
      // The full path is what gets recorded, so a relative argument still restores to an absolute
      // location.
      var fullPath = Path.GetFullPath(path);
      var filesDir = Path.Combine(TrashDirectory, "files");
      var infoDir = Path.Combine(TrashDirectory, "info");
      Directory.CreateDirectory(filesDir);
      Directory.CreateDirectory(infoDir);

      // Ad çakışmasın: çiftse sonuna ".2", ".3" ekle, hem dosya hem .trashinfo için.
      var name = Path.GetFileName(fullPath);
      var destName = Path.Combine(filesDir, name);
      var infoName = Path.Combine(infoDir, name + ".trashinfo");
      var counter = 1;
      // The .trashinfo name is checked too, so a leftover record without its file also forces a
      // new suffix.
      while (File.Exists(destName) || Directory.Exists(destName) || File.Exists(infoName))
      {
        counter++;
        // For "report.txt" the second candidate is "report.2.txt", with the record
        // "report.2.txt.trashinfo".
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        destName = Path.Combine(filesDir, $"{stem}.{counter}{ext}");
        infoName = Path.Combine(infoDir, $"{stem}.{counter}{ext}.trashinfo");
      }

      // DeletionDate yerel saat olarak, saat dilimi eki olmadan yazılır.
      File.WriteAllText(
        infoName,
        "[Trash Info]\n"
        + $"Path={EncodePath(fullPath)}\n"
        + $"DeletionDate={DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}\n",
        new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
      // The record is written before the move; if the move fails it is deleted so no record points
      // at nothing.
      try
      {
        if (Directory.Exists(fullPath))
          Directory.Move(fullPath, destName);
        else
          File.Move(fullPath, destName);
      }
      catch
      {
        File.Delete(infoName);
        return false;
      }
      return true;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Freedesktop <c>Path=</c> kodlaması: UTF-8 baytlarından <c>/</c>, ASCII
  /// harf ve rakamlar ile <c>- . _ ~</c> olduğu gibi kalır, geri kalanı
  /// <c>%XX</c> olarak kodlanır.
  /// </summary>
  public static string EncodePath(string path)
  {
    var sb = new StringBuilder();
    foreach (var b in Encoding.UTF8.GetBytes(path))
    {
      // Each UTF-8 byte is checked on its own, so every byte of a multi-byte character is
      // percent-encoded, e.g. "ü" becomes "%C3%BC".
      var c = (char)b;
      var safe = c == '/' || char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~';
      if (safe)
        sb.Append(c);
      else
        sb.Append('%').Append(b.ToString("X2"));
    }
    return sb.ToString();
  }

  /// <summary>
  /// Eşleşme penceresi: <c>DeletionDate</c> saniye hassasiyetinde yerel
  /// saattir; taşıma anına ±10 dk pay bırakılır.
  /// </summary>
  private static readonly TimeSpan MatchWindow = TimeSpan.FromMinutes(10);

  /// <summary>
  /// Öğeyi çöpten özgün yerine geri koyar. Önce öğenin kendi
  /// <c>.trashinfo</c> kaydı kullanılır; yoksa <see cref="Locate"/> ile
  /// aranır. Kayıt beklenen yolu göstermiyorsa ya da özgün yerde başka bir
  /// öğe varsa dokunulmaz.
  /// </summary>
  public UndoResult Restore(TrashedItem item)
  {
    // 1) Önce öğenin kendi kaydı, yoksa arama.
    var infoPath = item.TrashInfoPath;
    // A stored record path is used only if it still exists; otherwise the trash is searched by
    // original path and time.
    var located = infoPath is not null && File.Exists(infoPath)
      ? infoPath
      : Locate(item.OriginalPath, item.At)?.TrashInfoPath;
    if (located is null)
    {
      return UndoResult.Fail(
        L.T($"Çöp kutusunda bulunamadı (boşaltılmış olabilir): {_paths.Shorten(item.OriginalPath)}"));
    }

    // The record sits in <trash>/info/, so two parent steps give the trash directory itself.
    var trashDir = Path.GetDirectoryName(Path.GetDirectoryName(located))!;
    var parent = TopDirOf(trashDir);
    var info = TrashInfo.Parse(ProcFs.ReadText(located), parent);
    // Relative Path= values resolve against the top directory; a record naming another path is
    // left untouched.
    if (info is null || info.Path != item.OriginalPath)
    {
      return UndoResult.Fail(
        L.T($"Çöp kutusu kaydı beklenen yolu göstermiyor; dokunulmadı: {_paths.Shorten(item.OriginalPath)}"));
    }

    // 2) files/ altındaki ad, kayıt adından ".trashinfo" atılarak bulunur.
    var fileName = Path.GetFileName(located);
    // The record name minus ".trashinfo" is the stored item's name, including any ".2"-style
    // suffix.
    var stem = fileName[..^".trashinfo".Length];
    var stored = Path.Combine(trashDir, "files", stem);
    var isDir = Directory.Exists(stored);
    // A dangling symlink is still a stored item even though File.Exists reports false for it.
    if (!isDir && !File.Exists(stored) && !IsSymlink(stored))
    {
      return UndoResult.Fail(
        L.T($"Çöp kutusunda bulunamadı (boşaltılmış olabilir): {_paths.Shorten(item.OriginalPath)}"));
    }

    // 3) Özgün yerde bir şey varsa üzerine yazılmaz.
    if (File.Exists(item.OriginalPath)
      || Directory.Exists(item.OriginalPath)
      || IsSymlink(item.OriginalPath))
    {
      return UndoResult.Fail(
        L.T($"Özgün yerde artık başka bir öğe var; üzerine yazılmadı: {_paths.Shorten(item.OriginalPath)}"));
    }

    // 4) Önce öğeyi yerine koy, sonra .trashinfo kaydını sil.
    try
    {
      // The original parent may have been removed since; it is recreated before the move.
      Directory.CreateDirectory(Path.GetDirectoryName(item.OriginalPath)!);
      if (isDir)
        Directory.Move(stored, item.OriginalPath);
      else
        File.Move(stored, item.OriginalPath);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return UndoResult.Fail(L.T($"Geri yüklenemedi ({_paths.Shorten(item.OriginalPath)}): {ex.Message}"));
    }
    try
    {
      // The record is removed only after the item is back, so a failed move leaves the trash entry
      // intact.
      File.Delete(located);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // Kayıt silinemese de öğe yerine döndü.
    }
    return UndoResult.Ok(L.T($"Geri yüklendi: {_paths.Shorten(item.OriginalPath)}"));
  }

  /// <summary>
  /// Özgün yolu eşleşen ve silinme zamanı pencere içinde kalan kayıtlar
  /// arasından en yeni silineni bulur; yoksa null.
  /// </summary>
  public TrashedItem? Locate(string originalPath, DateTimeOffset movedAt)
  {
    (string Info, DateTime Deletion) best = (null!, DateTime.MinValue);
    foreach (var (trashDir, topDir) in CandidateTrashDirs(originalPath))
    {
      var infoDir = Path.Combine(trashDir, "info");
      if (!Directory.Exists(infoDir))
        continue;

      // Ad yalnız çakışmada değişir, başlangıcı aynı kalır.
      var stem = Path.GetFileNameWithoutExtension(Path.GetFileName(originalPath.TrimEnd('/')));
      List<string> mirror;
      try
      {
        mirror = Directory.EnumerateFiles(infoDir, "*.trashinfo")
          .Where(f => Path.GetFileName(f).StartsWith(stem, StringComparison.Ordinal))
          .ToList();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        continue;
      }
      foreach (var info in mirror)
      {
        var parsed = TrashInfo.Parse(ProcFs.ReadText(info), topDir);
        if (parsed is null || parsed.Path != originalPath)
          continue;
        // DeletionDate yerel saattir; karşılaştırma mutlak farkla yapılır.
        if (parsed.DeletionDate is { } deleted
          && (new DateTimeOffset(deleted, TimeZoneInfo.Local.GetUtcOffset(deleted)) - movedAt).Duration()
            > MatchWindow)
        {
          continue;
        }

        // En yeni silinen kayıt seçilir.
        var stamp = parsed.DeletionDate ?? DateTime.MinValue;
        if (best.Info is null || stamp > best.Deletion)
          best = (info, stamp);
      }
    }

    return best.Info is null ? null : new TrashedItem(originalPath, movedAt, best.Info);
  }

  /// <summary>
  /// Aranacak çöp dizinleri: önce kullanıcının kendi çöpü, ardından özgün
  /// yolun üst dizinlerindeki <c>.Trash-&lt;uid&gt;</c> ve
  /// <c>.Trash/&lt;uid&gt;</c> dizinleri, bulundukları üst dizinle birlikte.
  /// </summary>
  private IEnumerable<(string TrashDir, string? TopDir)> CandidateTrashDirs(string originalPath)
  {
    // Kendi çöpünde yollar mutlaktır; üst dizin yok.
    yield return (TrashDirectory, null);
    if (!_scanTopDirs)
      yield break;

    // Walks up every ancestor, checking both per-volume trash layouts at each level.
    var uid = ProcFs.CurrentUid().ToString(CultureInfo.InvariantCulture);
    var dir = Path.GetDirectoryName(originalPath);
    while (!string.IsNullOrEmpty(dir))
    {
      var legacy = Path.Combine(dir, ".Trash-" + uid);
      // Skipped when it equals the user's own trash, which is already yielded first with no top
      // directory.
      if (Directory.Exists(legacy) && !SamePath(legacy, TrashDirectory))
        yield return (legacy, dir);
      var withinBand = Path.Combine(dir, ".Trash", uid);
      if (Directory.Exists(withinBand))
        yield return (withinBand, dir);
      dir = Path.GetDirectoryName(dir);
    }
  }

  /// <summary>
  /// Bir çöp dizininin göreli <c>Path=</c> değerlerinin dayandığı üst
  /// dizin: <c>.Trash-&lt;uid&gt;</c> için ebeveyni, <c>.Trash/&lt;uid&gt;</c>
  /// için <c>.Trash</c>'in ebeveyni; kullanıcının kendi çöpü için null.
  /// </summary>
  private string? TopDirOf(string trashDir)
  {
    if (SamePath(trashDir, TrashDirectory))
      return null;
    if (Path.GetFileName(trashDir).StartsWith(".Trash-", StringComparison.Ordinal))
      return Path.GetDirectoryName(trashDir);
    var band = Path.GetDirectoryName(trashDir);
    // Anything not shaped like .Trash/<uid> has no top directory, so relative records there cannot
    // be resolved.
    if (band is null || Path.GetFileName(band) != ".Trash")
      return null;
    return Path.GetDirectoryName(band);
  }

  private static bool SamePath(string a, string b)
    => Path.GetFullPath(a).TrimEnd('/') == Path.GetFullPath(b).TrimEnd('/');

  /// <summary>
  /// Kırık bir sembolik bağ için <c>File.Exists</c> false döner; bağın
  /// kendisinin var olduğunu bu yöntem söyler.
  /// </summary>
  private static bool IsSymlink(string path)
  {
    try
    {
      return new FileInfo(path).LinkTarget is not null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      return false;
    }
  }
}
