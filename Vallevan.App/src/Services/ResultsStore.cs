using Vallevan.Core.Modules;

namespace Vallevan.App.Services;

/// Uygulama ömrü boyunca modül taramalarının sonucunu tutar. Sayfalar arası geçerken
/// yeniden taramayı önlemek için (eski uygulama gibi: geri dönünce önceki sonuç görünür).
public sealed class ResultsStore
{
    /// <summary>
    /// Module ids are matched case-insensitively, so "Uninstall" and "uninstall" share one slot.
    /// </summary>
    private readonly Dictionary<string, ScanResult> _results = new(StringComparer.OrdinalIgnoreCase);

    /// Bir modülün sonucu değiştiğinde tetiklenir (tarama sonucu girildiğinde veya düzeltme sonrasında
    /// bulgular silindiğinde); gömülü özet kartlar bunu duyar.
    public event Action<string>? Changed;

    public ScanResult? Get(string moduleId) => _results.GetValueOrDefault(moduleId);

    /// Her modülün son sonucu — özet kartlar kendi türünü (ör. GPU ölçümü) buradan okur.
    public IReadOnlyCollection<ScanResult> All => _results.Values;

    public void Set(ScanResult result)
    {
        _results[result.ModuleId] = result;
        Changed?.Invoke(result.ModuleId);
    }

    public void Remove(string moduleId)
    {
        // Changed fires only when something was actually removed, so removing an unknown id stays
        // silent.
        if (_results.Remove(moduleId)) Changed?.Invoke(moduleId);
    }

    /// Bir düzeltme sonrası yalnız başarılı olanlar tarama sonucundan çıkar: tamamlanmamış düzeltme
    /// (ör. yönetici gerektiren bir öğe) bulgunun artık durmadığı anlamına gelmez.
    public void RemoveFindings(string moduleId, IEnumerable<Finding> fixedFindings)
    {
        if (!_results.TryGetValue(moduleId, out var result)) return;
        var removed = fixedFindings.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        // An empty fixed list leaves the stored result and its listeners untouched.
        if (removed.Count == 0) return;
        // A new ScanResult replaces the old one instead of editing it, so anyone holding the
        // previous instance still sees the original findings.
        _results[moduleId] = new ScanResult
        {
            ModuleId = result.ModuleId,
            Findings = result.Findings.Where(f => !removed.Contains(f.Id)).ToList(),
            Warnings = result.Warnings,
            Duration = result.Duration,
            Error = result.Error,
        };
        Changed?.Invoke(moduleId);
    }
}
