namespace Vallevan.Core.Update;

/// <summary>A downloaded file could not be verified against the release's checksums.</summary>
public sealed class UpdateIntegrityException : UpdateException
{
    public UpdateIntegrityException(string message) : base(message) { }
}
