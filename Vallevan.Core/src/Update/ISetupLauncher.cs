/*
 * Declares one cancellable call that runs a setup file with arguments under a timeout and returns
 * an integer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Update;

/// <summary>Runs a verified setup asset.</summary>
public interface ISetupLauncher
{
    Task<int> RunAsync(string path, string arguments, TimeSpan timeout, CancellationToken ct);
}
