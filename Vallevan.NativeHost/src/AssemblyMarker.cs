namespace Vallevan.NativeHost;

/// <summary>Names of the Vallevan app this host belongs to.</summary>
public static class AssemblyMarker
{
    /// <summary>File name of the Vallevan app binary installed beside this host.</summary>
    public static string AppName() => OperatingSystem.IsWindows() ? "vallevan.exe" : "vallevan";
}
