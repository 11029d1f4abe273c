namespace Vallevan.Core.Startup;

/// <summary>
/// Açılışta başlayan tek bir öğe. <see cref="Key"/> kaynak türü ile
/// öğe adını ':' ile birleştiren anahtardır.
/// </summary>
public sealed record StartupItem(string Key, string Name, string? Publisher, string Source, string? Command)
{
    /// <summary><see cref="Key"/>'in ilk ':' öncesindeki kısmı; ':' yoksa anahtarın kendisi.</summary>
    public string SourceKind
    {
        get
        {
            var index = Key.IndexOf(':');
            // The check is index > 0, so a key starting with ':' returns the whole key, not an
            // empty kind. Only the first ':' splits, so a name may itself contain ':'.
            return index > 0 ? Key[..index] : Key;
        }
    }
}

/// <summary>Bir tarama sonucu: bulunan öğeler + okunamayan kaynakların adları.</summary>
public sealed record StartupInventory(IReadOnlyList<StartupItem> Items, IReadOnlyList<string> FailedSources);
