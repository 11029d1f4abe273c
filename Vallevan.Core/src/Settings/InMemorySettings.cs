namespace Vallevan.Core.Settings;

/// <summary>
/// CLI ve testler için bellek içi ayar sağlayıcısı: diske yazmaz.
/// </summary>
public sealed class InMemorySettings : ISettingsProvider
{
    public InMemorySettings(VallevanSettings? settings = null)
    {
        Current = settings ?? new VallevanSettings();
    }

    public VallevanSettings Current { get; private set; }

    public event EventHandler? Changed;

    public void Save(VallevanSettings settings)
    {
        // Expired acknowledgements are removed before storing, matching SettingsStore so that
        // tests see the same behaviour.
        settings.PruneExpiredAcknowledgements(DateTimeOffset.Now);
        Current = settings;
        // Changed fires on every Save, even when nothing differs.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
