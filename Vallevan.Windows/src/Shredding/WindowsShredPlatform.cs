using System.Runtime.Versioning;
using Vallevan.Core.Platform;
using Vallevan.Core.Shredding;
using Vallevan.Windows.Interop;

namespace Vallevan.Windows.Shredding;

/// <summary>
/// NTFS'te bir dosyanın birden çok sabit bağı olabilir; bu sınıf bir dosyanın
/// sabit bağ sayısını bildirir, okunamazsa null döner.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsShredPlatform : IShredPlatform
{
    public int? HardLinkCount(string path)
    {
        try
        {
            // Sharing read, write and delete lets the count be taken while other processes hold
            // the file open.
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Null when the native call fails; the link count is cast from the native unsigned
            // field.
            return NativeMethods.GetFileInformationByHandle(handle, out var info)
                ? (int)info.nNumberOfLinks : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or ArgumentException)
        {
            return null;
        }
    }
}
