/*
 * Builds the download pipe's access list in two steps. Plan turns a user SID into a
 * platform-neutral list of allow and deny entries. On Windows only, Build turns that plan into a
 * PipeSecurity with the owner set. ForCurrentUser feeds the running Windows user's SID into Plan,
 * so the usual order is ForCurrentUser, then Build.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Vallevan.Core.Downloads;

/// <summary>
/// İndirme kanalının erişim listesi: yalnızca sunucuyu çalıştıran kullanıcı ve SYSTEM tam erişir,
/// ağ oturumları reddedilir.
/// </summary>
public static class DownloadPipeAcl
{
    public const string SystemSid = "S-1-5-18";
    public const string NetworkSid = "S-1-5-2";

    /// <summary>SID'den, platformdan bağımsız bir izin planı kurar. Testlenebilir, geçersiz SID fırlatır.</summary>
    public static PipeAclPlan Plan(string userSid)
    {
        // Only a blank value or a missing S-1- prefix is rejected here. A malformed value such as
        // S-1-x passes this check and fails later, when Build parses it with SecurityIdentifier.
        if (string.IsNullOrWhiteSpace(userSid) || !userSid.StartsWith("S-1-", StringComparison.Ordinal))
            throw new ArgumentException("geçersiz SID", nameof(userSid));

        // The plan has three entries in a fixed order: full control for the given user, full
        // control for SystemSid, and a deny for NetworkSid.
        return new(userSid,
        [
            new PipeAclEntry(userSid, Allow: true, PipeAccessRights.FullControl),
            new PipeAclEntry(SystemSid, Allow: true, PipeAccessRights.FullControl),
            new PipeAclEntry(NetworkSid, Allow: false, PipeAccessRights.FullControl)
        ]);
    }

    /// <summary>Planı platform güvenlik tanımına çevirir.</summary>
    [SupportedOSPlatform("windows")]
    public static PipeSecurity Build(PipeAclPlan plan)
    {
        var security = new PipeSecurity();
        // The owner comes from the plan's OwnerSid. The client compares against this owner when it
        // checks who holds the pipe.
        security.SetOwner(new SecurityIdentifier(plan.OwnerSid));
        foreach (var entry in plan.Entries)
        {
            var sid = new SecurityIdentifier(entry.Sid);
            security.AddAccessRule(new PipeAccessRule(
                sid, entry.Rights,
                entry.Allow ? AccessControlType.Allow : AccessControlType.Deny));
        }
        return security;
    }

    /// <summary>Geçerli Windows kullanıcısının planı.</summary>
    [SupportedOSPlatform("windows")]
    public static PipeAclPlan ForCurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new UnauthorizedAccessException("kullanıcı SID'i okunamadı");
        return Plan(sid);
    }
}
