using Vallevan.Core.Localization;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Sistemde görülen bir sorun için sunulan onarım aracı: adımları, yönetici yetkisi gereksinimi,
/// zaman aşımı ve eylem etiketi.
/// </summary>
public sealed record RepairTool(
    string Id,
    string Group,
    string Title,
    string Detail,
    RepairToolKind Kind,
    IReadOnlyList<RepairStep> Steps,
    bool RequiresElevation,
    TimeSpan Timeout,
    string ActionLabel,
    string? OpenTarget = null,
    string? AfterNote = null,
    bool RetryElevatedOnFailure = false,
    string? Path = null)
{
    /// <summary>Paylaşımlı "Onar" diyaloğunun gösterdiği eylemler (her biri bir satır).</summary>
    public IReadOnlyList<RepairAction> Actions => Kind switch
    {
        RepairToolKind.Launcher => new[] { new RepairAction("open", ActionLabel, false, OpenTarget) },
        RepairToolKind.SystemFiles => new[]
        {
            new RepairAction("sfc", L.T("sfc /scannow çalıştır"), true),
            new RepairAction("dism-restore", L.T("DISM /RestoreHealth çalıştır"), true),
        },
        _ => new[] { new RepairAction("run", ActionLabel, RequiresElevation) },
    };

    /// <summary>Aracın komut belirteci olan en az bir adımı var mı?</summary>
    public bool HasScriptSteps => Steps.Any(s => s.CmdTokens.Count > 0);
}

/// <summary>Tek bir onarım adımının sonucu ve isteğe bağlı notu.</summary>
public sealed record RepairStepResult(RepairStep Step, RepairStepOutcome Outcome, string? Note = null);

/// <summary>Onarım sonuçlarından Türkçe özet satırları üretir.</summary>
public static class RepairReport
{
    /// <summary>Tek bir adımın sonucundan bir satır (ör. "batarya raporu: atlandı (bulunamadı)").</summary>
    public static string Describe(RepairStepResult r)
    {
        // The note is wrapped in parentheses only when it is present, so no empty "()" appears.
        var note = string.IsNullOrEmpty(r.Note) ? "" : $" ({r.Note})";
        return r.Outcome switch
        {
            RepairStepOutcome.Done => L.T($"{r.Step.Label}: tamam{note}"),
            RepairStepOutcome.Skipped => L.T($"{r.Step.Label}: atlandı{note}"),
            RepairStepOutcome.Failed => L.T($"{r.Step.Label}: başarısız{note}"),
            _ => L.T($"{r.Step.Label}: çalıştırıldı{note}"),
        };
    }

    /// <summary>İsteğe bağlı olmayan hiçbir adım başarısız olmadıysa onarım başarılıdır.</summary>
    public static bool IsSuccess(IReadOnlyList<RepairStepResult> results) =>
        !results.Any(r => r.Outcome == RepairStepOutcome.Failed && !r.Step.Optional);

    /// <summary>Adım sonuçlarını tek satırda birleştirir; onarım başarılıysa aracın AfterNote'unu ekler.</summary>
    public static string Compose(RepairTool tool, IReadOnlyList<RepairStepResult> results)
    {
        var text = string.Join(" · ", results.Select(Describe));
        // An empty result list joins to an empty string, so this sentence is shown instead.
        if (text.Length == 0)
            text = L.T("Yapılacak adım yoktu.");
        // Ensures the line ends with one period before AfterNote is appended.
        if (!text.EndsWith('.'))
            text += ".";
        // AfterNote is added only when no required step failed; a failed optional step does not
        // block it.
        return IsSuccess(results) && !string.IsNullOrEmpty(tool.AfterNote)
            ? $"{text} {tool.AfterNote}"
            : text;
    }

}

/// <summary>
/// Adımların komut belirteçlerini tek bir 'cmd.exe /c' çağrısında '&amp;' ile birleştirir;
/// tüm çıktı (hatalar dahil) verilen dosyaya yönlendirilir. Komut adımı yoksa boş liste döner.
/// </summary>
public static class RepairScript
{
    /// <summary>
    /// Returns the arguments that follow cmd.exe: "/c", then the steps joined by "&amp;" inside one
    /// parenthesized group. Example: two steps with tokens [a] and [b c] give /c ( a &amp; b c )
    /// &gt; file 2&gt;&amp;1.
    /// </summary>
    public static IReadOnlyList<string> Build(IEnumerable<RepairStep> steps, string outputFile)
    {
        var args = new List<string> { "/c", "(" };
        var sawAny = false;
        foreach (var step in steps)
        {
            var tokens = step.CmdTokens;
            // Steps without command tokens are skipped here and add no separator.
            if (tokens.Count == 0)
                continue;
            // "&" runs the next command even when the previous one fails, so every step is
            // attempted.
            if (sawAny)
                args.Add("&");
            args.AddRange(tokens);
            sawAny = true;
        }
        // With no command steps the result is empty rather than "/c ( ) > file", which would only
        // run an empty group.
        if (!sawAny)
            return Array.Empty<string>();
        // The redirection sits after the closing parenthesis, so the output of every step lands in
        // the one file. "2>&1" comes after "> file" so errors follow stdout into that file.
        args.AddRange(new[] { ")", ">", outputFile, "2>&1" });
        return args;
    }
}
