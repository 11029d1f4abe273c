/*
 * Declares two immutable positional records that carry small data payloads: an optional timestamp
 * with offset, and a flag plus an optional version.
 */
using System;
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.Win32;
using Vallevan;

namespace Vallevan.Windows.Modules;

/// <summary>
/// Record equality compares the nullable timestamp by value.
/// </summary>
public sealed record WindowsUpdateInfoPayload(DateTimeOffset? LastSuccessfulInstall);

/// <summary>
/// Nothing ties Missing to Version, so any combination can be built.
/// </summary>
public sealed record WingetProblemPayload(bool Missing, Version? Version);
