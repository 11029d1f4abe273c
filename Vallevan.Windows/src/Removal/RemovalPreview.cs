using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Removal;

/// <summary>
/// The preview a Removal page shows before any system mutation. It does
/// NOT restore, launch, recheck cleanup, or flush DNS.
/// </summary>
public sealed record RemovalPreview(
    RemovalTarget Target,
    UninstallInvocation Invocation,
    bool UninstallerMissing,
    bool SharedRuntime,
    RemovalPlan Prescan,
    ElevationDecision Elevation);
