/*
 * Parses path text into a normalized root and segment list without touching the file system, and
 * compares such paths. Parse rejects relative forms, strips Windows device prefixes, resolves "."
 * and "..", and trims trailing dots and spaces from Windows segments. IsUnder is a segment-prefix
 * test under the platform's comparison, and SameAs is IsUnder with equal lengths.
 */
using System.Linq;

namespace Vallevan.Core.DiskMap;

public sealed partial class ProtectedPathRules
{
    /// <summary>
    /// Yolu dosya sistemine dokunmadan, metin olarak kök ve parçalara ayırır. Linux'ta karşılaştırma
    /// sıralı (ordinal), Windows'ta büyük/küçük harfe duyarsızdır: C:\Users ile c:\users aynı yoldur.
    /// </summary>
    private sealed record NPath(string Root, string[] Segments, bool Windows)
    {
        private StringComparison Cmp => Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        public static NPath? Parse(string path, bool windows)
        {
            string root, rest;
            if (windows)
            {
                var w = path.Trim().Replace('/', '\\');
                // The prefix "\\?\UNC\" is eight characters, so \\?\UNC\srv\share\a becomes
                // \\srv\share\a; \\?\C:\x becomes C:\x.
                if (w.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) w = @"\\" + w[8..];
                else if (w.StartsWith(@"\\?\", StringComparison.Ordinal) || w.StartsWith(@"\\.\", StringComparison.Ordinal)) w = w[4..];

                if (w.Length >= 2 && char.IsAsciiLetter(w[0]) && w[1] == ':')
                {
                    // A bare "C:" is allowed and yields a root with zero segments.
                    if (w.Length > 2 && w[2] != '\\') return null; // sürücüye göreli yol (C:klasör)
                    // Upper-casing the drive letter makes ToString print one form; comparisons
                    // already ignore case.
                    root = char.ToUpperInvariant(w[0]) + @":";
                    rest = w[2..];
                }
                else if (w.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    var parts = w[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
                    // For \\srv\share\a the root becomes \\srv\share and the rest becomes a.
                    if (parts.Length < 2) return null; // bir paylaşım kökü en az \\sunucu\paylaşım'dır
                    root = @"\\" + parts[0] + @"\" + parts[1];
                    rest = string.Join('\\', parts.Skip(2));
                }
                else return null;
            }
            else
            {
                if (!path.StartsWith('/')) return null;
                root = "/";
                // Only absolute paths are accepted, and the leading slash left in rest is removed
                // by RemoveEmptyEntries.
                rest = path;
            }

            var segs = new List<string>();
            foreach (var seg in rest.Split(windows ? '\\' : '/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (seg == ".") continue;
                // ".." at the root is discarded. For /a/../../etc the list goes [a], then [], then
                // stays [], then [etc], giving /etc.
                if (seg == "..") { if (segs.Count > 0) segs.RemoveAt(segs.Count - 1); continue; }
                segs.Add(windows ? seg.TrimEnd('.', ' ') : seg); // Windows sondaki nokta/boşluğu kırpar
            }
            return new NPath(root, segs.ToArray(), windows);
        }

        public bool SameAs(NPath other)
            => string.Equals(Root, other.Root, Cmp) && Segments.Length == other.Segments.Length && IsUnder(other);

        /// <summary>Bu yol, <paramref name="other"/>'un altında mı ya da ona eşit mi?</summary>
        public bool IsUnder(NPath other)
        {
            // This path must be at least as long as other, and every segment of other must match
            // in order. C:\Users\a\x is under C:\Users.
            if (!string.Equals(Root, other.Root, Cmp) || Segments.Length < other.Segments.Length) return false;
            for (int i = 0; i < other.Segments.Length; i++)
                if (!string.Equals(Segments[i], other.Segments[i], Cmp)) return false;
            return true;
        }

        public override string ToString() => Windows
            ? Root + "\\" + string.Join('\\', Segments)
            : "/" + string.Join('/', Segments);
    }
}
