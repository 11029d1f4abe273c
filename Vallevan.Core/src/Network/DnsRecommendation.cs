/*
 * Chooses whether to suggest switching DNS by comparing the user's current resolver with usable
 * ranked candidates. A switch is suggested only when a candidate fails no more often and, where
 * the current resolver answered, its median beats the current one by both an absolute and a
 * relative margin. The returned text explains the choice, or explains why there is no suggestion.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Network;

public sealed record DnsRecommendation(
    DnsResolverStats? Current,
    DnsResolverStats? Suggested,
    string Text)
{
    /// <summary>Şu anki DNS'ten en az bu oranda daha hızlı olmalı.</summary>
    public const double MinRelativeGain = 0.20;

    /// <summary>Medyanda en az bu kadar milisaniye kazanç olmalı.</summary>
    public const double MinAbsoluteGainMs = 10;

    public bool HasSuggestion => Suggested is not null;

    public static DnsRecommendation Compute(IReadOnlyList<DnsResolverStats> ranked, TimeSpan timeout)
    {
        // A primary target is preferred over one merely marked current; local caches are never
        // taken as the current resolver.
        var current =
            ranked.FirstOrDefault(s => s.Target.IsPrimary && !s.Target.IsLocalCache)
            ?? ranked.FirstOrDefault(s => s.Target.IsCurrent && !s.Target.IsLocalCache);

        if (current is null)
        {
            return new DnsRecommendation(null, null, L.T("Şu anki DNS sunucunuz okunamadı; tabloyu karşılaştırarak seçebilirsiniz."));
        }

        // The is-pattern binds tighter than &&, so this reads as usable, with no filter or only a
        // malware filter, and with at least one answer.
        var candidates = ranked
            .Where(s => s.Target.CanUse && s.Target.Filter is DnsFilter.None or DnsFilter.Malware && s.Answered > 0)
            .OrderBy(s => s.Score(timeout));

        // Candidates are tried from best score down, and the first one that clears the thresholds
        // wins, so a failing top candidate does not block later ones.
        foreach (var candidate in candidates)
        {
            if (IsMeaningfullyBetter(candidate, current))
            {
                return new DnsRecommendation(current, candidate, Describe(candidate, current));
            }
        }

        // Anlamlı ölçüde daha hızlı bir aday yok: şu anki DNS yanıt veriyorsa
        // değiştirmeye gerek yok.
        return current.MedianMs is not null
            ? new DnsRecommendation(current, null, L.T("Şu anki DNS'iniz yeterince hızlı."))
            : new DnsRecommendation(current, null,
                L.T($"Şu anki DNS'iniz ({current.Target.AddressText}) yanıt vermedi ve yanıt veren başka bir sunucu da yok; internet bağlantınızı denetleyin."));
    }

    public static bool IsMeaningfullyBetter(DnsResolverStats candidate, DnsResolverStats current)
    {
        if (candidate.MedianMs is not { } medianOfCandidate)
        {
            return false;
        }

        if (candidate.FailureRate > current.FailureRate)
        {
            return false;
        }

        // If the current resolver never produced a median, any candidate with a median and no
        // higher failure rate counts as better.
        if (current.MedianMs is not { } medianOfCurrent)
        {
            return true;
        }

        // Both margins must hold. Current 50 ms against candidate 38 ms: a 12 ms gain of at least
        // 10, and 38 is at most 40, so it passes. A 42 ms candidate gains only 8 ms and fails. The
        // 1e-9 tolerance keeps exact boundary values such as 40 from failing through
        // floating-point rounding.
        return medianOfCurrent - medianOfCandidate >= MinAbsoluteGainMs - 1e-9
               && medianOfCandidate <= medianOfCurrent * (1 - MinRelativeGain) + 1e-9;
    }

    private static string Describe(DnsResolverStats suggested, DnsResolverStats current)
    {
        var who = suggested.Target.Name + " (" + suggested.Target.AddressText + ")";
        var caveat = suggested.Target.Filter == DnsFilter.Malware ? L.T("; zararlı alan adlarını da engeller") : "";

        if (current.MedianMs is not { } currentMedian)
        {
            return L.T($"Şu anki DNS'iniz ({current.Target.AddressText}) yanıt vermedi. {who} yanıt veriyor: medyan {DnsFormat.Ms(suggested.MedianMs)}{caveat}.");
        }

        // For example, 38 ms against 50 ms gives (1 - 0.76) * 100 = 24, shown as %24.
        var gain = (int)Math.Round((1 - suggested.MedianMs!.Value / currentMedian) * 100);
        return L.T($"{who} şu anki DNS'inizden %{gain} daha hızlı: medyan {DnsFormat.Ms(suggested.MedianMs)}, şu an {DnsFormat.Ms(currentMedian)}{caveat}.");
    }
}
