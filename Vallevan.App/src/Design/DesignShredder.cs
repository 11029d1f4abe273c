using Vallevan.Core.Modules.Common;
using Vallevan.Core.Shredding;

namespace Vallevan.App.Design;

/// <summary>The file shredder of the design platform: refuses everything, so sample runs destroy nothing.</summary>
internal static class DesignShredder
{
    public static FileShredderModule CreateModule() => new(new RefuseAll());

    private sealed class RefuseAll : IShredGuard
    {
        public string? Refuse(string fullPath, bool isDirectory) => Vallevan.Core.Localization.L.T("Örnek veri: dosyalar yok edilmez.");
    }
}
