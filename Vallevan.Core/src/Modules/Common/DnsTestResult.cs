using Vallevan.Core.Network;

namespace Vallevan.Core.Modules.Common;

/// <summary>DNS sınamasının sonucu: sistemin DNS durumu ve ölçüm raporu.</summary>
public sealed record DnsTestResult(DnsSystemState State, DnsBenchmarkReport Report);
