/*
 * Declares two cancellable steps: listing releases, and downloading a chosen update candidate into
 * a directory while reporting progress through an IProgress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Vallevan.Core.Update;

/// <summary>Release discovery and verified asset retrieval.</summary>
public interface IUpdateService
{
    Task<IReadOnlyList<ReleaseInfo>> GetReleasesAsync(CancellationToken ct);

    Task<DownloadedUpdate> DownloadAsync(
        UpdateCandidate candidate,
        string directory,
        IProgress<UpdateProgress> progress,
        CancellationToken ct);
}
