/*
 * Holds constants for the exit transport: an application-protocol name, plus a capability header
 * name and its value.
 */
namespace TeamTunnel.Core;

public static class ExitTransport
{
    public const string ApplicationProtocol = "teamtunnel";
    public const string CapabilityHeader = "X-TeamTunnel-Transport";
    public const string CapabilityValue = "alpn";
}
