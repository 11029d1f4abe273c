using System.Text;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Parsing;

/// <summary>
/// One .lnk's target, with the fields Start Menu association resolution
/// needs.
/// </summary>
public sealed record ShellLinkInfo(
    string? TargetPath,
    string? Arguments,
    string? WorkingDirectory,
    string? RelativePath,
    string? EnvironmentTarget)
{
    public bool HasIdList { get; init; }

    public bool IsAdvertised { get; init; }

    public string? DarwinDescriptor { get; init; }

    public bool IsNetworkTarget { get; init; }

    // Absolute target first, then the expanded environment target, then the
    // relative path resolved against the link's directory; null otherwise.
    public string? ResolveTarget(string? linkDirectory, Func<string, string>? expandEnvironment = null)
    {
        // A non-blank TargetPath always wins, even when an environment or relative target is also
        // present.
        if (!string.IsNullOrWhiteSpace(TargetPath))
        {
            return TargetPath;
        }

        if (!string.IsNullOrWhiteSpace(EnvironmentTarget))
        {
            // Tests can inject an expander; the default expands against the current process
            // environment.
            var expand = expandEnvironment ?? Environment.ExpandEnvironmentVariables;
            try
            {
                return expand(EnvironmentTarget!);
            }
            catch (ArgumentException)
            {
                // If expansion throws, the unexpanded string is returned so the caller still gets
                // a usable path.
                return EnvironmentTarget;
            }
        }

        if (!string.IsNullOrWhiteSpace(RelativePath) && linkDirectory is not null)
        {
            // Leading ".\\" steps are dropped and each leading "..\\" climbs one level from the
            // link's directory, so "..\\..\\app.exe" names "app.exe" two levels up.
            return CombineRelative(linkDirectory, RelativePath!);
        }

        return null;
    }

    private static string CombineRelative(string directory, string relative)
    {
        while (true)
        {
            if (relative.StartsWith("..\\", StringComparison.Ordinal))
            {
                directory = WinPath.DirectoryName(directory) ?? directory;
                relative = relative[3..];
            }
            else if (relative.StartsWith(".\\", StringComparison.Ordinal))
            {
                relative = relative[2..];
            }
            else
            {
                return WinPath.Combine(directory, relative);
            }
        }
    }
}

/// <summary>
/// Minimal MS-SHLLINK reader: target path from the LinkInfo block, relative
/// path, arguments, working directory, environment and Darwin extra data.
/// <code>
/// Target resolution order:
///   1. LinkInfo block → LocalBasePath + CommonPathSuffix (authoritative)
///   2. StringData RELATIVE_PATH, relative to the .lnk's directory
///   3. HasIdList only → leave null
/// </code>
/// <code>
/// A truncated file yields a record with whatever resolved so far instead of
/// an exception — these files come from the user's shell.
/// </code>
/// </summary>
public static class ShellLinkParser
{
    private const uint HasLinkTargetIdList = 0x00000001;
    private const uint HasLinkInfo = 0x00000002;
    private const uint HasName = 0x00000004;
    private const uint HasRelativePath = 0x00000008;
    private const uint HasWorkingDir = 0x00000010;
    private const uint HasArguments = 0x00000020;
    private const uint HasIconLocation = 0x00000040;
    private const uint IsUnicode = 0x00000080;

    // MSI "advertised" shortcuts (HasDarwinID)
    private const uint HasDarwinId = 0x00001000;

    private static readonly byte[] LinkClsid =
    {
        0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00,
        0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46,
    };

    // ExtraData: 0xA0000001 = EnvironmentVariableDataBlock;
    // 0xA0000006 = DarwinDataBlock, the MSI application descriptor
    private const uint EnvironmentBlockSignature = 0xA0000001;
    private const uint DarwinBlockSignature = 0xA0000006;

    public static ShellLinkInfo? Parse(ReadOnlySpan<byte> data)
    {
        // The header is 0x4C bytes, its first four bytes hold that size, and the next 16 must
        // match the link class ID; anything else is rejected outright instead of being partly
        // parsed.
        if (data.Length < 0x4C || BitConverter.ToInt32(data[..4]) != 0x4C
            || !data.Slice(4, 16).SequenceEqual(LinkClsid))
        {
            return null; // not a .lnk
        }

        var flags = BitConverter.ToUInt32(data.Slice(0x14, 4));
        var unicode = (flags & IsUnicode) != 0;
        string? target = null, relative = null, workingDir = null, arguments = null;
        string? environmentTarget = null, darwinDescriptor = null;
        var networkTarget = false;

        // From here on, every read beyond the buffer throws from Slice; the catch below turns that
        // into a partial result.
        try
        {
            var pos = 0x4C;

            // LinkTargetIDList: 2-byte size followed by the SHITEMID list
            if ((flags & HasLinkTargetIdList) != 0)
            {
                var idListSize = BitConverter.ToUInt16(data.Slice(pos, 2));
                // The size excludes its own two bytes, so an idListSize of 0x14 moves pos 0x16
                // bytes forward.
                pos += 2 + idListSize;
            }

            if ((flags & HasLinkInfo) != 0)
            {
                var linkInfo = pos;
                var linkInfoSize = BitConverter.ToInt32(data.Slice(linkInfo, 4));
                var linkInfoHeaderSize = BitConverter.ToInt32(data.Slice(linkInfo + 4, 4));
                var flagsInfo = BitConverter.ToInt32(data.Slice(linkInfo + 8, 4));
                var localBasePathOffset = BitConverter.ToInt32(data.Slice(linkInfo + 16, 4));
                var commonPathSuffixOffset = BitConverter.ToInt32(data.Slice(linkInfo + 24, 4));

                var localBasePathUnicodeOffset = 0;
                var commonPathSuffixUnicodeOffset = 0;
                // The Unicode offsets exist only when the header is at least 0x24 bytes long;
                // shorter headers leave them 0 so the ANSI strings are used.
                if (linkInfoHeaderSize >= 0x24)
                {
                    localBasePathUnicodeOffset = BitConverter.ToInt32(data.Slice(linkInfo + 28, 4));
                    commonPathSuffixUnicodeOffset = BitConverter.ToInt32(data.Slice(linkInfo + 32, 4));
                }

                // VolumeIDAndLocalBasePath (0x1) marks a local target;
                // CommonNetworkRelativeLinkAndPathSuffix alone (0x2) a network one
                networkTarget = (flagsInfo & 0x2) != 0 && (flagsInfo & 0x1) == 0;
                if ((flagsInfo & 0x1) != 0)
                {
                    var localBase = localBasePathUnicodeOffset > 0
                        ? ReadUtf16Z(data, linkInfo + localBasePathUnicodeOffset)
                        : ReadAnsiZ(data, linkInfo + localBasePathOffset);
                    var suffix = commonPathSuffixUnicodeOffset > 0
                        ? ReadUtf16Z(data, linkInfo + commonPathSuffixUnicodeOffset)
                        : ReadAnsiZ(data, linkInfo + commonPathSuffixOffset);
                    if (!string.IsNullOrEmpty(localBase))
                    {
                        target = string.IsNullOrEmpty(suffix)
                            ? localBase
                            : WinPath.Combine(localBase!, suffix!);
                    }
                }

                // Moving by the declared size, not by what was read, keeps the StringData position
                // right even when LinkInfo holds fields not read here.
                pos = linkInfo + linkInfoSize;
            }

            // StringData: each present string is a 2-byte length
            // (chars) followed by the string; order is fixed by flag bits
            if ((flags & HasName) != 0)
            {
                // Read only to advance pos; the value is dropped.
                ReadStringData(data, ref pos, unicode); // NAME_STRING — the shortcut's display name
            }
            if ((flags & HasRelativePath) != 0)
            {
                relative = ReadStringData(data, ref pos, unicode);
            }
            if ((flags & HasWorkingDir) != 0)
            {
                workingDir = ReadStringData(data, ref pos, unicode);
            }
            if ((flags & HasArguments) != 0)
            {
                arguments = ReadStringData(data, ref pos, unicode);
            }
            if ((flags & HasIconLocation) != 0)
            {
                ReadStringData(data, ref pos, unicode); // ICON_LOCATION — e.g. "notepad.exe,0"
            }

            // ExtraData: 8-byte header {size, signature}; blocks end at the
            // first size below 8; 788 = 8 + 260 ANSI bytes + 260 WCHARs
            while (pos + 8 <= data.Length)
            {
                var blockSize = BitConverter.ToInt32(data.Slice(pos, 4));
                // A size under 8 is the terminal block, and a block running past the buffer stops
                // the loop instead of throwing.
                if (blockSize < 8 || pos + blockSize > data.Length)
                {
                    break;
                }

                var signature = BitConverter.ToUInt32(data.Slice(pos + 4, 4));
                // Blocks shorter than 788 bytes cannot hold both fixed 260-unit fields, so they
                // are skipped, not read partially.
                if (signature == EnvironmentBlockSignature && blockSize >= 788)
                {
                    var utf16 = ReadUtf16Z(data, pos + 8 + 260, 260);
                    var ansi = ReadAnsiZ(data, pos + 8, 260);
                    // The Unicode field is preferred; the ANSI field is used only when the Unicode
                    // one is empty.
                    environmentTarget = !string.IsNullOrEmpty(utf16) ? utf16 : ansi;
                }
                else if (signature == DarwinBlockSignature && blockSize >= 788)
                {
                    var utf16 = ReadUtf16Z(data, pos + 8 + 260, 260);
                    var ansi = ReadAnsiZ(data, pos + 8, 260);
                    darwinDescriptor = !string.IsNullOrEmpty(utf16) ? utf16 : ansi;
                }

                pos += blockSize;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // truncated/garbled — keep whatever resolved so far
        }

        // HasIdList and IsAdvertised come from the header flags, so they are set even when parsing
        // stopped partway through.
        return new ShellLinkInfo(target, arguments, workingDir, relative, environmentTarget)
        {
            HasIdList = (flags & HasLinkTargetIdList) != 0,
            IsAdvertised = (flags & HasDarwinId) != 0,
            DarwinDescriptor = string.IsNullOrWhiteSpace(darwinDescriptor) ? null : darwinDescriptor,
            IsNetworkTarget = networkTarget,
        };
    }

    private static string? ReadStringData(ReadOnlySpan<byte> data, ref int pos, bool unicode)
    {
        var count = BitConverter.ToUInt16(data.Slice(pos, 2));
        pos += 2;
        string? value;
        if (unicode)
        {
            // count is in characters, so Unicode strings take twice as many bytes; a count of 5
            // advances pos by 10.
            value = Encoding.Unicode.GetString(data.Slice(pos, count * 2));
            pos += count * 2;
        }
        else
        {
            // Latin1 maps each byte to one char, so non-ASCII code-page text is not decoded as the
            // system code page would decode it.
            value = Encoding.Latin1.GetString(data.Slice(pos, count));
            pos += count;
        }
        return value;
    }

    private static string? ReadAnsiZ(ReadOnlySpan<byte> data, int offset, int max = int.MaxValue)
    {
        // An offset of zero or one past the buffer means the field is absent, so an empty string
        // is returned instead of throwing.
        if (offset <= 0 || offset >= data.Length)
        {
            return "";
        }
        var span = data[offset..];
        if (max < span.Length)
        {
            span = span[..max];
        }
        var end = span.IndexOf((byte)0);
        // Without a terminator within the limit, everything up to the limit or the end of the
        // buffer is returned.
        return Encoding.Latin1.GetString(end < 0 ? span : span[..end]);
    }

    private static string? ReadUtf16Z(ReadOnlySpan<byte> data, int offset, int maxChars = int.MaxValue)
    {
        if (offset <= 0 || offset >= data.Length)
        {
            return "";
        }
        var span = data[offset..];
        // The first check stops maxChars * 2 from overflowing when the default int.MaxValue is
        // passed.
        if (maxChars < int.MaxValue / 2 && maxChars * 2 < span.Length)
        {
            span = span[..(maxChars * 2)];
        }
        var sb = new StringBuilder();
        // A trailing odd byte is ignored, and decoding stops at the first NUL character.
        for (var i = 0; i + 1 < span.Length; i += 2)
        {
            var c = (char)BitConverter.ToUInt16(span.Slice(i, 2));
            if (c == 0)
            {
                break;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
