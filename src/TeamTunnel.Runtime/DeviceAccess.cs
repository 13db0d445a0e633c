/*
 * Immutable records holding a device's identity, access token, revision and a password per exit
 * node.
 */
using System.Collections.Generic;
using TeamTunnel.Core;

namespace TeamTunnel.Runtime;

public sealed record NodeAccess(ExitNode Node, string Password);

/// <summary>
/// Record equality compares Nodes by list reference, not element by element.
/// </summary>
public sealed record DeviceAccess(string DeviceId, string DeviceName, string AccessToken, IReadOnlyList<NodeAccess> Nodes, string Revision);
