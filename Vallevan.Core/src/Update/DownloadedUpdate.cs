namespace Vallevan.Core.Update;

/// <summary>
/// A downloaded update with its file path and SHA-256 hash, ready to hand to the installer.
/// </summary>
public sealed record DownloadedUpdate(UpdateCandidate Candidate, string FilePath, string Sha256);
