namespace Vallevan.Core.Trends;

/// A titled line of trend text.
public sealed record TrendLine(string Title, string Text);
