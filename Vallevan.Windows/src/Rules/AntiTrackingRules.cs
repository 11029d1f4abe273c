using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>Belirli bir kayıt-defteri değerine yönelik referans.</summary>
public sealed record TrackingValue(RegistryRoot Root, string Key, string Name, int Off, bool AtMost = false)
{
    /// <summary>Kök, anahtar ve değer adından oluşan değer referansı.</summary>
    public RegistryValueRef Ref => new(Root, Key, Name);

    /// <summary>Ham kayıt-defteri değerini yorumlayıp <paramref name="current"/> değerinin <c>Off</c> değerine eşit (ya da <c>AtMost</c> ise en fazla o kadar) olup olmadığını, yani tracking'in KAPALI olup olmadığını döndürür.</summary>
    public bool IsOff(object? current)
    {
        // AsInt decides which raw registry types count as numbers; anything it cannot read yields
        // null, which is never treated as off.
        var n = AntiTrackingRules.AsInt(current);
        // With AtMost, any value at or below Off counts as off, e.g. Off 1 accepts 0 and 1;
        // otherwise only an exact match does.
        return n.HasValue && (AtMost ? n.Value <= Off : n.Value == Off);
    }

    /// <summary>Görüntü: <c>Kök\Anahtar\Ad</c>.</summary>
    public override string ToString() => $"{RegistryRootNames.Display(Root, Key)}\\{Name}";
}

/// <summary>Kurallar için sistemden okunan ortam göstergeleri.</summary>
public sealed partial record TrackingEnvironment
{
    /// <summary>İşletim sistemi derleme numarası.</summary>
    public int? Build { get; init; }

    /// <summary>Derleme revizyonu (UBR).</summary>
    public int? Ubr { get; init; }

    /// <summary>Content Delivery Manager anahtarı var mı.</summary>
    public bool ContentDeliveryManagerPresent { get; init;} = true;

    /// <summary>Recall özelliği etkin mi; bilinmiyorsa <c>null</c>.</summary>
    public bool? RecallFeatureEnabled { get; init; }

    /// <summary>Edge kurulu mu.</summary>
    public bool EdgeInstalled { get; init; }

    public TrackingEnvironment() {}
}
