/*
 * Wi-Fi security kinds from open to enterprise, with Unknown last.
 */
namespace Vallevan.Core.Network;

public enum WifiSecurity
{
    Open,
    Owe,
    Wep,
    Wpa1,
    Wpa2,
    Wpa3,
    Enterprise,
    Unknown,
}
