/*
 * Holds one WinINET connection setting as flag bits plus proxy, bypass and auto-config strings.
 */
namespace Vallevan.Windows.Parsing;

/// <summary>WinINET proxy/FÇY ayarı (Temiz Aracı salt-okunur özeti için).</summary>
public sealed record ConnectionSettings(int Flags, string? Proxy, string? Bypass, string? AutoConfigUrl)
{
    public const int FlagDirect = 0x01;
    public const int FlagProxy = 0x02;
    public const int FlagAutoConfig = 0x04;
    public const int FlagAutoDetect = 0x08;

    /// <summary>
    /// A mode counts as in use only when its flag bit is set and its string is non-blank, so flag
    /// 0x02 with Proxy "  " gives false.
    /// </summary>
    public bool UsesProxy => (Flags & FlagProxy) != 0 && !string.IsNullOrWhiteSpace(Proxy);
    public bool UsesAutoConfig => (Flags & FlagAutoConfig) != 0 && !string.IsNullOrWhiteSpace(AutoConfigUrl);
}
