using System.Text;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Explain;

/// <summary>The question the explanation panel sends to the local model about one finding.</summary>
public static class ExplainPrompt
{
    public const int MaxLength = 4000;

    public static string Build(string moduleName, Finding finding, PrivacyRedactor redactor)
    {
        var sb = new StringBuilder();
        sb.AppendLine(L.T("Bir bilgisayar bakım programı aşağıdaki bulguyu gösteriyor. Kısaca ve sade bir dille açıkla: bu nedir, " +
            "güvenle temizlenebilir ya da değiştirilebilir mi, neye dikkat etmeli?"));
        // Only the module name and the size go into the prompt without passing through the
        // redactor.
        sb.AppendLine(L.T($"Modül: {moduleName}"));
        sb.AppendLine(L.T($"Bulgu: {redactor.Redact(finding.Title)}"));
        if (!string.IsNullOrWhiteSpace(finding.Detail)) sb.AppendLine(L.T($"Ayrıntı: {redactor.Redact(finding.Detail)}"));
        if (!string.IsNullOrWhiteSpace(finding.Path)) sb.AppendLine(L.T($"Yol: {redactor.Redact(finding.Path)}"));
        if (finding.SizeBytes > 0) sb.AppendLine(L.T($"Boyut: {Util.SizeFormatter.Format(finding.SizeBytes)}"));
        var text = sb.ToString().TrimEnd();
        // Truncation keeps the first 4000 characters and then adds a newline and the marker, so a
        // shortened prompt is longer than MaxLength. A 4100-character text becomes 4000 characters
        // plus both.
        return text.Length <= MaxLength ? text : text[..MaxLength] + "\n" + L.T("…(kısaltıldı)");
    }
}
