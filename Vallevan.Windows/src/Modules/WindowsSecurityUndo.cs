/*
 * Pairs a SecurityFix with optional registry snapshots, profile names and a Windows Update start
 * value, each defaulting to null.
 */
using Vallevan.Windows.Rules;
using System.Runtime.Versioning;

namespace Vallevan.Windows.Modules;

[SupportedOSPlatform("windows")]
public sealed record WindowsSecurityUndo(
SecurityFix Fix,
List<RegistrySnapshot>? Values = null,
List<string>? OffProfiles = null,
string? WindowsUpdateStart = null);
