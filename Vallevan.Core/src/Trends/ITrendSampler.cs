/*
 * Declares one cancellable call that returns the gathered trend readings as a read-only list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Trends;

/// <summary>Takes one snapshot per execution.</summary>
public interface ITrendSampler
{
    Task<IReadOnlyList<TrendReading>> CollectAsync(CancellationToken ct);
}
