using System.Runtime.Versioning;

namespace Vallevan.Windows.Interop;

/// <summary>Yönetici olarak çalışan pencereye Gezgin'den dosya bırakmayı açar.</summary>
/// <remarks>
/// UIPI, daha düşük bütünlükte çalışan Gezgin'den gelen WM_DROPFILES, WM_COPYDATA ve WM_COPYGLOBALDATA iletilerini
/// süzüyor. <c>ChangeWindowMessageFilterEx</c> ile bu iletilere izin veriyor, OLE sürükle-bırak kaydını kaldırıp
/// <c>DragAcceptFiles</c> ile eski usul bırakmayı açıyoruz.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class ElevatedFileDrop
{
    /// <summary>WM_DROPFILES iletisinin numarası.</summary>
    public const uint DropMessage = 0x0233;

    /// <summary>
    /// Pencerenin bırakılan dosyaları almasını sağlar; tüm iletilere izin verilebildiyse true döner.
    /// </summary>
    public static bool Enable(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return false;
        try
        {
            // The OLE drop target is revoked first; while it is registered, WM_DROPFILES is not
            // delivered.
            NativeMethods.RevokeDragDrop(hwnd);
            // Non-short-circuit & makes all three filter changes run even if one fails; the result
            // is true only when every one succeeded.
            bool ok = NativeMethods.ChangeWindowMessageFilterEx(hwnd, DropMessage, 1, IntPtr.Zero)
                    & NativeMethods.ChangeWindowMessageFilterEx(hwnd, NativeMethods.WM_COPYDATA, 1, IntPtr.Zero)
                    & NativeMethods.ChangeWindowMessageFilterEx(hwnd, NativeMethods.WM_COPYGLOBALDATA, 1, IntPtr.Zero);
            // Drops are accepted even when a filter change failed, so a false return can still
            // leave partial drop support.
            NativeMethods.DragAcceptFiles(hwnd, true);
            return ok;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Missing entry points give false rather than an exception.
            return false;
        }
    }

    /// <summary>HDROP'taki dosya yollarını (en çok 64) okur ve tutamağı serbest bırakır.</summary>
    /// <remarks>DragFinish her durumda çağrılıyor.</remarks>
    public static unsafe IReadOnlyList<string> ReadAndFinish(nint hDrop)
    {
        var files = new List<string>();
        if (hDrop == IntPtr.Zero) return files;
        try
        {
            // Index 0xFFFFFFFF asks DragQueryFile for the number of files, not a path.
            uint count = NativeMethods.DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
            // At most 64 files are read; the rest are ignored.
            for (uint i = 0; i < count && i < 64; i++)
            {
                uint length = NativeMethods.DragQueryFile(hDrop, i, null, 0);
                // Length excludes the terminator; empty or above the 32767-character long-path
                // limit is skipped.
                if (length is 0 or > 32767) continue;
                // One extra slot holds the terminating null, so a 10-character path needs an
                // 11-char buffer.
                char[] buffer = new char[(int)length + 1];
                fixed (char* p = buffer)
                {
                    uint copied = NativeMethods.DragQueryFile(hDrop, i, p, (uint)buffer.Length);
                    if (copied > 0) files.Add(new string(buffer, 0, (int)copied));
                }
            }
        }
        finally
        {
            // DragFinish runs even when reading throws, so the handle is always released; callers
            // must not use hDrop afterwards.
            NativeMethods.DragFinish(hDrop);
        }
        return files;
    }
}
