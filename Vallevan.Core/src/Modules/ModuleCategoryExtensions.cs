/*
 * Maps each module category to its localized display label for the module list.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Modules;

/// <summary>Main groups shown in the module list.</summary>
public static class ModuleCategoryExtensions
{
    /// <summary>
    /// Unrecognized values fall back to the enum name instead of throwing.
    /// </summary>
    public static string DisplayName(this ModuleCategory category) => category switch
    {
        ModuleCategory.Cleanup => L.T("Temizlik"),
        ModuleCategory.Speedup => L.T("Hızlandırma"),
        ModuleCategory.Protection => L.T("Koruma"),
        ModuleCategory.Tools => L.T("Araçlar"),
        _ => category.ToString()
    };
}
