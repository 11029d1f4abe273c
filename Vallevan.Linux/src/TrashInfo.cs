using System.Globalization;

namespace Vallevan.Linux;

/// <summary>
/// Bir <c>.trashinfo</c> kaydı: çöpe atılan öğenin özgün yolu ve silinme
/// zamanı. Yol <c>%</c> kodlamalıdır ve okunurken çözülür.
/// </summary>
public sealed record TrashInfo(string Path, DateTime? DeletionDate)
{

  /// <summary>
  /// Spec biçimi: <c>[Trash Info]</c>, <c>Path=</c>, <c>DeletionDate=
  /// YYYY-MM-ddTHH:mm:ss</c> — <c>DeletionDate</c> <em>yerel saat</em>
  /// olarak yazılır.
  /// </summary>
  public static TrashInfo? Parse(string? text, string? topDir = null)
  {
    if (string.IsNullOrEmpty(text))
      return null;
    string? path = null;
    DateTime? deleted = null;
    bool inSection = false;
    foreach (var raw in text.Split('\n'))
    {
      var line = raw.Trim();
      if (line.StartsWith('['))
      {
        // Only keys inside the [Trash Info] section count; any other section header turns reading
        // off.
        inSection = line == "[Trash Info]";
        continue;
      }
      if (!inSection)
        continue;
      // A repeated key overwrites the earlier one, so the last Path= or DeletionDate= line wins.
      if (line.StartsWith("Path=", StringComparison.Ordinal))
        path = Decode(line[5..]);
      else if (line.StartsWith("DeletionDate=", StringComparison.Ordinal)
        && DateTime.TryParseExact(
          line[13..],
          "yyyy-MM-ddTHH:mm:ss",
          CultureInfo.InvariantCulture,
          DateTimeStyles.None,
          out var parsed))
      {
        deleted = parsed;
      }
    }
    if (string.IsNullOrEmpty(path))
      return null;
    // Absolute paths are used as they stand; only relative ones need the top directory.
    if (!System.IO.Path.IsPathRooted(path))
    {
      // Göreli yol, çöpün bulunduğu üst dizine göredir; o bilinmiyorsa kayıt kullanılamaz.
      if (topDir is null)
        return null;
      path = System.IO.Path.Combine(topDir, path);
    }
    return new TrashInfo(path, deleted);
  }

  /// <summary>
  /// Freedesktop <c>Path=</c> kodlamasını çözer: <c>%XX</c> kaçışları bayt
  /// olarak alınır, geçersiz kaçışlar olduğu gibi kalır; sonuç UTF-8 olarak
  /// okunur.
  /// </summary>
  public static string Decode(string encoded)
  {
    var bytes = new List<byte>(encoded.Length);
    for (var i = 0; i < encoded.Length; i++)
    {
      // A "%" at the very end is kept as a literal, since i + 2 < length leaves no room for two
      // hex digits; "%4" stays as written.
      if (encoded[i] == '%'
        && i + 2 < encoded.Length
        && byte.TryParse(
          encoded.AsSpan(i + 1, 2),
          NumberStyles.HexNumber,
          CultureInfo.InvariantCulture,
          out var b))
      {
        bytes.Add(b);
        i += 2;
        continue;
      }
      bytes.AddRange(System.Text.Encoding.UTF8.GetBytes(encoded[i].ToString()));
    }
    // Bytes that are not valid UTF-8 turn into replacement characters here.
    return System.Text.Encoding.UTF8.GetString([.. bytes]);
  }
}
