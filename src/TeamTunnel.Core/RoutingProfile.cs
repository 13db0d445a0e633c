namespace TeamTunnel.Core;

/// <summary>The device's saved routing choices; System.Text.Json round-trips it as it is.</summary>
public sealed class RoutingProfile
{
    public int SchemaVersion { get; set; } = 1;
    public string DeviceName { get; set; } = Environment.MachineName;
    public int ProxyPort { get; set; } = 7890;
    public bool AutomaticRouting { get; set; } = true;
    public string SelectedExitId { get; set; } = "";
    public List<ExitNode> Exits { get; set; } = [];
    public List<string> DirectDomains { get; set; } = [];
    public List<string> ProxyDomains { get; set; } = [];
}

public sealed class ExitNode
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; } = 443;
    public string? CertificatePem { get; set; }
}
