using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeamTunnel.Core;

/// <summary>Builds the bundled core's configuration for the profile's selected exit.</summary>
public static class SingBoxConfig
{
    public static JsonObject Build(RoutingProfile profile, string password, int statsPort)
    {
        ProfileValidator.Validate(profile, false);
        ArgumentException.ThrowIfNullOrEmpty(password);
        var exit = profile.Exits.Single(item => item.Id == profile.SelectedExitId);
        var tls = new JsonObject { ["enabled"] = true, ["alpn"] = new JsonArray(ExitTransport.ApplicationProtocol) };
        if (!string.IsNullOrWhiteSpace(exit.CertificatePem)) tls["certificate"] = exit.CertificatePem;

        var dnsRules = new JsonArray { Rule("server", "dns-local", suffixes: BuiltInRuleCatalog.LocalNameSuffixes) };
        var routeRules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_cidr"] = Strings(BuiltInRuleCatalog.LocalAddressCidrs), ["action"] = "route", ["outbound"] = "direct" },
            Rule("outbound", "direct", suffixes: BuiltInRuleCatalog.LocalNameSuffixes)
        };
        // A listed domain covers the names under it too, as ProfileValidator.MatchesDomain reads it.
        foreach (var (domains, server, outbound) in new[]
                 {
                     (profile.DirectDomains, "dns-local", "direct"),
                     (profile.ProxyDomains, "dns-proxy", "proxy-exit")
                 })
        {
            if (domains.Count == 0) continue;
            dnsRules.Add(Rule("server", server, domains));
            routeRules.Add(Rule("outbound", outbound, domains));
        }
        var config = new JsonObject
        {
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    DnsResilience.Server("dns-local", "223.5.5.5", "dns.alidns.com", "direct"),
                    DnsResilience.Server("dns-proxy", "1.1.1.1", "cloudflare-dns.com", "proxy-exit")),
                ["rules"] = dnsRules,
                ["final"] = "dns-proxy"
            },
            ["inbounds"] = new JsonArray(
                new JsonObject
                {
                    ["type"] = "tun", ["tag"] = "tun-in", ["address"] = new JsonArray("172.19.0.1/30"),
                    ["auto_route"] = true, ["strict_route"] = true
                },
                new JsonObject
                {
                    ["type"] = "mixed", ["tag"] = "mixed-in", ["listen"] = "127.0.0.1", ["listen_port"] = profile.ProxyPort
                }),
            ["outbounds"] = new JsonArray(
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
                new JsonObject
                {
                    ["type"] = "trojan", ["tag"] = "proxy-exit", ["server"] = exit.Address,
                    ["server_port"] = exit.Port, ["password"] = password, ["tls"] = tls
                }),
            ["route"] = new JsonObject
            {
                ["rules"] = routeRules, ["final"] = "proxy-exit",
                ["auto_detect_interface"] = true, ["default_domain_resolver"] = "dns-local"
            },
            ["experimental"] = new JsonObject
            {
                ["v2ray_api"] = new JsonObject
                {
                    ["listen"] = "127.0.0.1:" + statsPort,
                    ["stats"] = new JsonObject { ["enabled"] = true, ["outbounds"] = new JsonArray("direct", "proxy-exit") }
                }
            }
        };
        if (profile.AutomaticRouting)
        {
            var route = config["route"]!.AsObject();
            route["rule_set"] = JsonSerializer.SerializeToNode(BuiltInRuleCatalog.InlineRuleSets());
            dnsRules.Add(new JsonObject { ["rule_set"] = new JsonArray(BuiltInRuleCatalog.DomainTag), ["server"] = "dns-local" });
            routeRules.Add(new JsonObject { ["rule_set"] = new JsonArray(BuiltInRuleCatalog.DomainTag), ["action"] = "route", ["outbound"] = "direct" });
            // Names that no domain rule placed are resolved, so their address can still go direct.
            routeRules.Add(new JsonObject { ["action"] = "resolve", ["strategy"] = "ipv4_only" });
            routeRules.Add(new JsonObject { ["rule_set"] = new JsonArray(BuiltInRuleCatalog.AddressTag), ["action"] = "route", ["outbound"] = "direct" });
        }
        DnsResilience.Apply(config, profile);
        return config;
    }

    /// <summary>A DNS rule (key "server") or route rule (key "outbound") for domains and the names under them.</summary>
    private static JsonObject Rule(string key, string target, IEnumerable<string>? domains = null, IEnumerable<string>? suffixes = null)
    {
        var rule = new JsonObject();
        if (domains is not null)
        {
            rule["domain"] = Strings(domains);
            rule["domain_suffix"] = Strings(domains.Select(domain => "." + domain));
        }
        if (suffixes is not null) rule["domain_suffix"] = Strings(suffixes);
        if (key == "outbound") rule["action"] = "route";
        rule[key] = target;
        return rule;
    }

    private static JsonArray Strings(IEnumerable<string> values) => new([.. values.Select(value => (JsonNode)value)]);
}
