/*
 * Immutable record describing the operating system, host name, install time, uptime, firmware mode
 * and Secure Boot state, with optional values left null when unset.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Vallevan.Core.Hardware;

public sealed record OsInfo {
	public string Name { get; init; } = "";
	public string? Version { get; init; }
	public string? Kernel { get; init; }
	public string Architecture { get; init; }
	public string Hostname { get; init; }
	public DateTimeOffset? InstalledAt { get; init; }
	public TimeSpan? Uptime { get; init; }
	public FirmwareMode Firmware { get; init; }
	/// <summary>
	/// Has three states: true, false, or null when not set.
	/// </summary>
	public bool? SecureBoot { get; init; }
}
