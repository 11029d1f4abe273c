/*
 * Immutable records for one port mapping entry and for a gathered list of entries, with flags for
 * completeness, an error and a reached limit.
 */
using System.Security.Cryptography;

namespace Vallevan.Core.Network;

public sealed record PortMapping(
    string Protocol,
    int ExternalPort,
    string InternalClient,
    int InternalPort,
    string? Description,
    bool Enabled,
    string? RemoteHost,
    long LeaseSeconds);

public sealed record PortMappingList(
    IReadOnlyList<PortMapping> Mappings,
    bool Complete,
    string? Error = null,
    bool LimitReached = false);
