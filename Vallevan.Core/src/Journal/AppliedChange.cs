using System.Text.Json;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Journal;

/// <summary>
/// One finding as it was applied — what was asked of it and what came of it — without how to
/// reverse it. That part is <see cref="IReversibleModule.DescribeUndo"/>'s job.
/// </summary>
public sealed record AppliedChange(
    Finding Finding,
    FindingAction Action,
    bool Success,
    string Message,
    long BytesFreed,
    JsonElement? Before,
    IReadOnlyList<TrashedItem> Trashed);
