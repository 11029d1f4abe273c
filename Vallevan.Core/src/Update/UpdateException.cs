namespace Vallevan.Core.Update;

/// <summary>An update step failed; the message is a short user-facing reason.</summary>
public class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}
