namespace Vallevan.Windows.Rules;

/// <summary>Bir winget sabitleme değişikliğinin geri alınması için gereken kayıt.</summary>
public sealed record WingetPinUndo(
    string Id,
    string Action,        // "pin": geri almak için pin kaldır; "unpin": geri koymak için pin ekle
    string PinType,
    string? PinnedVersion,
    string? Source);
