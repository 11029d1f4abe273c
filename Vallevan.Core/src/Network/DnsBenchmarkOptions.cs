namespace Vallevan.Core.Network;

/// <summary>How a DNS benchmark is performed: what gets asked, how often, how hard every resolver is pushed.</summary>
public sealed record DnsBenchmarkOptions
{
    /// <summary>Names that recur on purpose — they are what a real user keeps asking for, and they are what a recursive resolver's cache is for.</summary>
    public IReadOnlyList<string> Domains { get; init; } =
    [
        "google.com", "youtube.com", "instagram.com", "whatsapp.com", "wikipedia.org",
        "microsoft.com", "apple.com", "amazon.com", "netflix.com", "trendyol.com",
    ];

    /// <summary>Fresh names asked once per round and discarded — the traffic a cache <i>cannot</i> answer.</summary>
    public int RandomNamesPerRound { get; init; } = 2;

    /// <summary>The parent domain under which the random names are made up.</summary>
    public string RandomParent { get; init; } = "example.com";

    /// <summary>How many times every name is asked of every resolver. More rounds tighten the median and let the failure figure mean something.</summary>
    public int Rounds { get; init; } = 3;

    /// <summary>How long a single query may take before it counts as a failure.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>The most resolvers asked at once.</summary>
    public int MaxParallelResolvers { get; init; } = 8;

    /// <summary>Timeouts a resolver may show before it is written off.</summary>
    public int GiveUpAfterTimeouts { get; init; } = 3;

    /// <summary>What a fresh label looks like. Overridable so the method can be held still under test.</summary>
    public Func<string> RandomLabel { get; init; } = DefaultRandomLabel;

    /// <summary>How many queries one resolver is asked in a full run.</summary>
    public int QueriesPerResolver => Rounds * (Domains.Count + RandomNamesPerRound);

    /// <summary>
    /// Default for RandomLabel: every call yields a label never asked before, so a recursive
    /// resolver must go upstream instead of answering from cache.
    /// </summary>
    private static string DefaultRandomLabel()
    {
        // Letters and digits after a fixed "f-" lead-in: twelve random characters per label.
        Span<char> label = stackalloc char[2 + 12];
        // The fixed lead-in keeps every made-up label recognisable and, with twelve characters
        // from a 36-letter alphabet, a repeat within a run is vanishingly unlikely.
        label[0] = 'f';
        label[1] = '-';
        const string alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        // Starts at 2 so the lead-in is never overwritten; the label is always fourteen
        // characters, well under the 63-character DNS label limit.
        for (var i = 2; i < label.Length; i++)
            label[i] = alphabet[Random.Shared.Next(alphabet.Length)];

        return new string(label);
    }
}
