using System.IO.Pipes;

namespace Vallevan.Core.Downloads;

/// <summary>One access rule of the download pipe: a SID, allow or deny, and the rights.</summary>
public sealed record PipeAclEntry(string Sid, bool Allow, PipeAccessRights Rights);
