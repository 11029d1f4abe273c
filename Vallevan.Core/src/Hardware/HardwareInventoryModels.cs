using System.Collections.Generic;
using System.Linq;

namespace Vallevan.Core.Hardware;

/// <summary>
/// One labelled fact of an inventory item.
/// </summary>
public sealed record InventoryRow(string Label, string Value);

/// <summary>
/// One device row (e.g. one CPU, one GPU). Most of its body is a labelled table.
/// </summary>
public sealed record InventoryItem(string Title, IReadOnlyList<InventoryRow> Rows)
{
    public bool HasTitle => !string.IsNullOrEmpty(Title);

    /// <summary>
    /// Optional gauge series — e.g. per-core frequency or per-core utilization.
    /// Only shown when it holds at least two values.
    /// </summary>
    public IReadOnlyList<double>? Sparkline { get; set; }
    public string? SparklineCaption { get; set; }
    /// <summary>
    /// A single value cannot form a line, so fewer than two values hides the chart.
    /// </summary>
    public bool HasSparkline => Sparkline is { Count: >= 2 };
}

/// <summary>
/// One titled block of the dashboard ("CPU", "Memory").
/// </summary>
public sealed record InventorySection(
    string Key,
    string Title,
    IReadOnlyList<InventoryItem> Items,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Notes must be non-null; an empty list means no notes block.
    /// </summary>
    public bool HasNotes => Notes.Count > 0;

    /// <summary>
    /// Sizing hint for the responsive grid column assignment — number of
    /// content lines this section contributes (rows, item titles and notes).
    /// </summary>
    public int Weight => 2 + Notes.Count + Items.Sum(i => i.Rows.Count + (i.HasTitle ? 1 : 0));
}
