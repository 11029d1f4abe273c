namespace Vallevan.Core.Network;

public sealed partial record RouterWebStatus
{
    /// <summary>The plain HTTP port gave any status (a redirect included).</summary>
    public bool HttpAnswered => HttpStatus is not null;

    /// <summary>The HTTPS port gave any status.</summary>
    public bool HttpsAnswered => HttpsStatus is not null;
}
