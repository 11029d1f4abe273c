namespace Vallevan.Windows.Rules;

using System;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;

/// <summary><c>hosts</c> dosyasindaki bir satira referans.</summary>
/// <param name="Index">0 tabanli satir indeksi.</param>
/// <param name="Raw">Satirin ham metni.</param>
public sealed record HostsLineRef(int Index, string Raw);


/// <summary>Okunan tarayici politika registry degeri.</summary>
/// <param name="Browser">Tarayici kisa adi (<c>chrome</c>/<c>msedge</c>/<c>brave</c>/<c>firefox</c>).</param>
/// <param name="Root">Ait hive.</param>
/// <param name="BrowserKey">Bu degerin bagli oldugu tarayici ust yolu.</param>
/// <param name="Key">Registry anahtar yolu.</param>
/// <param name="Name">Deger adi.</param>
/// <param name="Value">Normal metin hali.</param>
/// <param name="IsFirefox">Firefox enterprise policy degeri mi.</param>
public sealed record BrowserPolicyValue(
    string Browser,
    RegistryRoot Root,
    string BrowserKey,
    string Key,
    string Name,
    string Value,
    bool IsFirefox = false)
{
    /// <summary>Tarayici anahtarina gore goreli ad.</summary>
    public string RelativeName
    {
        // Key is expected to be BrowserKey followed by a backslash and a subpath. When Key is no
        // longer than BrowserKey, only Name is returned.
        get
        {
            // The +1 skips the separating backslash. With BrowserKey
            // "Software\Policies\Google\Chrome" and Key
            // "Software\Policies\Google\Chrome\URLBlocklist", rel is "URLBlocklist". Key must
            // start with BrowserKey, because the slice does not check the prefix.
            var rel = Key.Length > BrowserKey.Length ? Key[(BrowserKey.Length + 1)..] : "";
            // Values stored directly under the browser key show as their bare Name. Nested values
            // show as "URLBlocklist\1".
            return rel.Length == 0 ? Name : $"{rel}\\{Name}";
        }
    }

    /// <summary>Degerin registry referansi.</summary>
    public RegistryValueRef Ref => new(Root, Key, Name);

    /// <summary><c>HKLM\Software\Policies\Google\Chrome\URLBlocklist\1</c> seklinde gosterim.</summary>
    public string Display => $"{RegistryRootNames.Display(Root, Key)}\\{Name}";
}


/// <summary>Kullanici hive'indaki WinINET baglanti ayarlarindan efektif vekil profilinin sadelestirilmis hali.</summary>
/// <param name="Enabled">Manuel vekil etkin mi.</param>
/// <param name="Server">Manuel vekil sunucusu; yoksa null.</param>
/// <param name="AutoConfigUrl">Otomatik yapilandirma URL'si; yoksa null.</param>
/// <param name="Connection">Ayni WinINET dugumunden dogrulanmis ayrik alanlar ve bayt blob.</param>
public sealed record UserProxySettings(bool Enabled, string? Server, string? AutoConfigUrl, ConnectionSettings? Connection)
{
    /// <summary>Manuel vekil etkin ve sunucu doluysa kirpilmis sunucu; degilse baglanti ayarlarindaki vekil (kullaniliyorsa).</summary>
    public string? EffectiveServer =>
        Enabled && !string.IsNullOrWhiteSpace(Server) ? (Server ?? "").Trim() :
        Connection is { UsesProxy: true } connection ? connection.Proxy : null;

    /// <summary>Otomatik yapilandirma URL'si doluysa kirpilmis hali; degilse baglanti ayarlarindaki URL (kullaniliyorsa).</summary>
    public string? EffectivePac =>
        string.IsNullOrWhiteSpace(AutoConfigUrl) ? (Connection is { UsesAutoConfig: true } connection ? connection.AutoConfigUrl : null) : (AutoConfigUrl ?? "").Trim();

    /// <summary>Etkin bir vekil ya da otomatik yapilandirma var mi.</summary>
    public bool Active => EffectiveServer is not null || EffectivePac is not null;
}


/// <summary>Kok sertifika kaydi.</summary>
/// <param name="MachineStore">Yerel makine deposu mu.</param>
/// <param name="PhysicalStore">Fiziksel depo (<c>Enterprise</c>/<c>GroupPolicy</c> politika kaynakli).</param>
/// <param name="Thumbprint">Parmak izi.</param>
/// <param name="Subject">Konu adi.</param>
/// <param name="Issuer">Veren adi.</param>
/// <param name="NotBefore">Gecerlilik baslangici (null olabilir).</param>
/// <param name="NotAfter">Gecerlilik bitisi (null olabilir).</param>
/// <param name="AddedAt">Eklenme ani (null olabilir).</param>
public sealed record RootCertificate(
    bool MachineStore,
    string PhysicalStore,
    string Thumbprint,
    string Subject,
    string Issuer,
    DateTimeOffset? NotBefore,
    DateTimeOffset? NotAfter,
    DateTimeOffset? AddedAt)
{
    /// <summary>Subject ve Issuer (buyuk/kucuk harf duyarsiz) ayni mi.</summary>
    public bool IsSelfSigned => string.Equals(Subject, Issuer, StringComparison.OrdinalIgnoreCase);

    /// <summary>Enterprise ya da GroupPolicy fiziksel deposunda mi.</summary>
    public bool FromPolicy => PhysicalStore is "GroupPolicy" or "Enterprise";
}
