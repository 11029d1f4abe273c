/*
 * Declares one cancellable asynchronous call that returns a single live resource-use sample.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Platform;

/// <summary>Samples live resource use.</summary>
public interface IPerformanceSampler
{
    Task<PerformanceSample> SampleAsync(CancellationToken ct);
}
