/*
 * Rewrites the configuration in place so DNS lookups fall back to backup servers and domain-routed
 * direct traffic is resolved first. Apply appends two DoH servers from Server, replaces each DNS
 * rule and the final server with AddFallback chains, and then rebuilds the route rules.
 * dns.servers, dns.rules, dns.final and route.rules must already exist, or the null-forgiving
 * lookups throw.
 */
using System.Text.Json.Nodes;

namespace TeamTunnel.Core;

internal static class DnsResilience
{
    internal static void Apply(JsonObject config, RoutingProfile profile)
    {
        var dns = config["dns"]!.AsObject();
        var servers = dns["servers"]!.AsArray();
        // These tags match what AddFallback builds with name + "-backup" for rules whose server is
        // dns-local or dns-proxy.
        servers.Add(Server("dns-local-backup", "119.29.29.29", "doh.pub", "direct"));
        servers.Add(Server("dns-proxy-backup", "8.8.8.8", "dns.google", "proxy-exit"));
        var rules = new JsonArray();
        foreach (var rule in dns["rules"]!.AsArray().OfType<JsonObject>())
            AddFallback(rules, rule);
        // The final server becomes an explicit catch-all rule so it gets the same fallback chain;
        // dns.final itself is left as it was.
        AddFallback(rules, new JsonObject { ["action"] = "route", ["server"] = dns["final"]!.DeepClone() });
        dns["rules"] = rules;
        dns["timeout"] = "8s";

        var route = config["route"]!.AsObject();
        var routeRules = new JsonArray();
        foreach (var original in route["rules"]!.AsArray().OfType<JsonObject>())
        {
            var copy = original.DeepClone().AsObject();
            // With no server field, a resolve action goes through the DNS rule chain built above,
            // so these lookups get the fallback too.
            if (copy["action"]?.GetValue<string>() == "resolve") copy.Remove("server");
            if (copy["action"]?.GetValue<string>() == "route"
                && copy["outbound"]?.GetValue<string>() == "direct"
                && (copy.ContainsKey("domain") || copy.ContainsKey("domain_regex") || copy.ContainsKey("rule_set"))
                && !(copy["rule_set"] is JsonArray ruleSets && ruleSets.Any(value =>
                    value?.GetValue<string>() == BuiltInRuleCatalog.AddressTag)))
            {
                // Domain-policy direct traffic must not escape through a
                // system DNS result that disagrees with this profile.
                var resolve = copy.DeepClone().AsObject();
                resolve.Remove("outbound");
                resolve["action"] = "resolve";
                resolve["strategy"] = "ipv4_only";
                routeRules.Add(resolve);
            }
            routeRules.Add(copy);
        }
        // Without automatic routing, a trailing catch-all resolves every remaining connection to
        // IPv4 addresses.
        if (!profile.AutomaticRouting)
            routeRules.Add(new JsonObject { ["action"] = "resolve", ["strategy"] = "ipv4_only" });
        route["rules"] = routeRules;
    }

    /// <summary>
    /// Turns one DNS rule into four: evaluate on its own server under a unique tag (3s), respond on
    /// NOERROR or NXDOMAIN, otherwise retry on name + "-backup" (4s). Tags use the current count,
    /// so the chains are dns-response-0, then dns-response-4. The rule needs a string server field.
    /// </summary>
    private static void AddFallback(JsonArray rules, JsonObject original)
    {
        var name = original["server"]!.GetValue<string>();
        var tag = "dns-response-" + rules.Count;
        var evaluate = original.DeepClone().AsObject();
        evaluate["action"] = "evaluate";
        evaluate["tag"] = tag;
        evaluate["timeout"] = "3s";
        rules.Add(evaluate);
        // Any other response code, such as SERVFAIL, falls through to the backup rule.
        foreach (var code in new[] { "NOERROR", "NXDOMAIN" })
        {
            var accepted = original.DeepClone().AsObject();
            accepted.Remove("server");
            accepted["action"] = "respond";
            accepted["match_response"] = tag;
            accepted["response_rcode"] = code;
            rules.Add(accepted);
        }
        var backup = original.DeepClone().AsObject();
        backup["server"] = name + "-backup";
        backup["timeout"] = "4s";
        rules.Add(backup);
    }

    internal static JsonObject Server(string tag, string address, string name, string detour) => new()
    {
        ["type"] = "https", ["tag"] = tag, ["server"] = address, ["server_port"] = 443,
        ["path"] = "/dns-query",
        ["detour"] = detour, ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = name }
    };
}
