/*
 * Defines the inputs a hijack check reads and the record for each hijack it diagnoses. HijackProbe
 * gathers hosts file, proxy, WinHTTP, browser policy, startup preference and root certificate
 * data, with defaults of a direct WinHTTP connection and empty lists. HijackItem holds one
 * diagnosis and its fix kind, and ToFinding wraps the item in a Finding.
 */
using Vallevan.Core.Modules;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Security;

namespace Vallevan.Windows.Rules;

public sealed record HijackProbe
{
    public string HostsPath { get; init; } = "C:\\Windows\\System32\\drivers\\etc\\hosts";
    public string? HostsText { get; init; }
    public UserProxySettings UserProxy { get; init; } = new(false, null, null, null);
    public bool ProxyByPolicy { get; init; }
    public ConnectionSettings WinHttp { get; init; } = new(ConnectionSettings.FlagDirect, null, null, null);
    public bool WinHttpRead { get; init; } = true;
    public IReadOnlyList<BrowserPolicyValue> Policies { get; init; } = Array.Empty<BrowserPolicyValue>();
    public IReadOnlyList<BrowserStartupPrefs> BrowserPrefs { get; init; } = Array.Empty<BrowserStartupPrefs>();
    public IReadOnlyList<RootCertificate> RootCertificates { get; init; } = Array.Empty<RootCertificate>();
    public bool IsManaged { get; init; }
    /// <summary>
    /// Unless set, Now is the moment the probe object is created, so any check that uses it depends
    /// on creation time.
    /// </summary>
    public DateTimeOffset Now { get; init; } = DateTimeOffset.Now;
}

/// <summary>
/// One diagnosed hijack; becomes a <see cref="Finding"/> with a typed payload the module executes.
/// </summary>
public sealed record HijackItem(
    string Id,
    string Group,
    string Title,
    string Detail,
    Severity Severity,
    HijackFix Fix = HijackFix.None,
    object? Data = null,
    string? ManualSteps = null,
    string? AcknowledgeLabel = null,
    IReadOnlyList<string>? Items = null,
    bool SelectedByDefault = false,
    bool RequiresElevation = false,
    string? Path = null,
    IReadOnlyList<HealthAction>? Actions = null,
    DateTimeOffset? Timestamp = null)
{
    /// <summary>
    /// An item counts as fixable only when its fix kind is anything other than None.
    /// </summary>
    public bool CanFix => Fix != HijackFix.None;

    public IReadOnlyList<HealthAction> ActionList => Actions ?? Array.Empty<HealthAction>();

    /// <summary>
    /// When the item cannot be fixed, SelectedByDefault and RequiresElevation are forced to false,
    /// so Fix None with SelectedByDefault true still gives false. SafeToAutoApply is always false,
    /// and the item itself becomes the payload, so Fix and Data travel with the finding.
    /// </summary>
    public Finding ToFinding(string moduleId) => new()
    {
        Id = Id,
        ModuleId = moduleId,
        Group = Group,
        Title = Title,
        Detail = Detail,
        Path = Path,
        Severity = Severity,
        CanFix = CanFix,
        SelectedByDefault = CanFix && SelectedByDefault,
        RequiresElevation = CanFix && RequiresElevation,
        SafeToAutoApply = false,
        ManualSteps = ManualSteps,
        AcknowledgeLabel = AcknowledgeLabel,
        Items = Items ?? Array.Empty<string>(),
        Timestamp = Timestamp,
        Payload = this
    };
}
