/*
 * Loads two embedded JSON rule snapshots once, on first use of Data, and answers whether a host or
 * address is local or falls in the built-in domestic domain and IPv4 sets. Load turns domain rules
 * into an exact-name set, a suffix set and compiled regexes, and address rules into IPv4 networks.
 * It also keeps a trailing-dot-tolerant copy of the domain rules and the unchanged address rules,
 * which InlineRuleSets emits as two inline rule sets tagged DomainTag and AddressTag. A missing,
 * malformed or empty snapshot throws InvalidDataException from whichever member first reads
 * Data.Value.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TeamTunnel.Core;

public static class BuiltInRuleCatalog
{
    internal const string DomainTag = "cn-domains";
    internal const string AddressTag = "cn-addresses";

    private static readonly Lazy<Catalog> Data = new(Load);
    internal static readonly string[] LocalAddressCidrs =
    [
        "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8",
        "169.254.0.0/16", "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/4",
        "::/128", "::1/128", "fc00::/7", "fe80::/10", "ff00::/8"
    ];
    /// <summary>
    /// Parsed once when the type initializes, so IsLocalAddress does no string parsing per call.
    /// </summary>
    private static readonly IPNetwork[] LocalNetworks = LocalAddressCidrs.Select(IPNetwork.Parse).ToArray();
    internal static readonly string[] LocalNameSuffixes =
        ["localhost", "local", "lan", "home.arpa"];

    public static int DomainCount => Data.Value.DomainCount;
    public static int IpRangeCount => Data.Value.Networks.Length;
    public static string SnapshotDescription =>
        "2026-09-04 内置离线快照；域名统计含正则，归属与 CDN 地址可能变化。";

    internal static object[] InlineRuleSets() =>
        [new { type = "inline", tag = DomainTag, rules = Data.Value.DomainRules },
         new { type = "inline", tag = AddressTag, rules = Data.Value.AddressRules }];

    internal static bool IsLocalAddress(IPAddress address) =>
        LocalNetworks.Any(network => network.Contains(address));

    /// <summary>
    /// A host with no dot at all, such as "printer", counts as local before any suffix check runs.
    /// </summary>
    internal static bool IsLocalName(string host) =>
        !host.Contains('.') ||
        LocalNameSuffixes.Any(suffix => ProfileValidator.MatchesDomain(host, suffix));

    /// <summary>
    /// Only IPv4 can match, because Load rejects every non-IPv4 network in the snapshot.
    /// </summary>
    internal static bool IsChinaAddress(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetwork &&
        Data.Value.Networks.Any(network => network.Contains(address));

    /// <summary>
    /// Lookups are ordinal and case-sensitive, and regexes run only after both set lookups fail.
    /// </summary>
    internal static bool IsChinaDomain(string host)
    {
        var catalog = Data.Value;
        if (catalog.ExactDomains.Contains(host)) return true;
        // Walks label boundaries: for "a.b.cn" it tests "a.b.cn", "b.cn", then "cn". Past the
        // first label it also tests ".b.cn" and ".cn", so a suffix stored with a leading dot
        // matches subdomains only.
        for (var offset = 0; offset < host.Length;)
        {
            var suffix = host[offset..];
            if (catalog.DomainSuffixes.Contains(suffix) ||
                (offset > 0 && catalog.DomainSuffixes.Contains("." + suffix))) return true;
            var next = host.IndexOf('.', offset);
            if (next < 0) break;
            offset = next + 1;
        }
        return catalog.DomainRegexes.Any(regex => regex.IsMatch(host));
    }

    private static Catalog Load()
    {
        var domainRules = ReadRules("geosite-cn.json");
        var addressRules = ReadRules("geoip-cn.json");
        var exact = new HashSet<string>(StringComparer.Ordinal);
        var suffixes = new HashSet<string>(StringComparer.Ordinal);
        var regexes = new List<Regex>();
        var networks = new List<IPNetwork>();
        // Every value in every domain field adds to this total, regex patterns included, so
        // DomainCount is not purely a count of names.
        var count = 0;
        var copy = new List<Dictionary<string, string[]>>();
        foreach (var rule in domainRules)
        {
            var item = new Dictionary<string, string[]>();
            foreach (var field in rule.EnumerateObject())
            {
                var values = field.Value.EnumerateArray()
                    .Select(value => value.GetString()!).ToArray();
                count += values.Length;
                switch (field.Name)
                {
                    case "domain":
                        exact.UnionWith(values);
                        // Each name is emitted twice, e.g. "example.cn" and "example.cn.", so a
                        // fully qualified name with a trailing dot also matches the inline rule
                        // set; the lookup sets keep only the bare form.
                        item.Add(field.Name, values.SelectMany(value => new[] { value, value + "." }).ToArray());
                        break;
                    case "domain_suffix":
                        suffixes.UnionWith(values);
                        item.Add(field.Name, values.SelectMany(value => new[] { value, value + "." }).ToArray());
                        break;
                    case "domain_regex":
                        // A pattern ending in "$" is rewritten to accept an optional trailing dot,
                        // e.g. "\.cn$" becomes "\.cn\.?$". The same rewritten text is compiled
                        // locally and emitted inline.
                        var compatible = values.Select(value => value.EndsWith('$')
                            ? value[..^1] + "\\.?$" : value).ToArray();
                        regexes.AddRange(compatible.Select(value => new Regex(
                            value, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
                            TimeSpan.FromMilliseconds(100))));
                        item.Add(field.Name, compatible);
                        break;
                    default:
                        // Any field other than the three handled ones aborts the whole load rather
                        // than being skipped.
                        throw new InvalidDataException("内置国内域名快照含不支持的规则字段。");
                }
            }
            copy.Add(item);
        }
        foreach (var rule in addressRules)
            foreach (var field in rule.EnumerateObject())
            {
                if (field.Name != "ip_cidr")
                    throw new InvalidDataException("内置国内 IP 快照含不支持的规则字段。");
                var values = field.Value.EnumerateArray()
                    .Select(value => value.GetString()!).ToArray();
                foreach (var value in values)
                {
                    // IPNetwork.Parse throws on a malformed CIDR, which also fails the load.
                    var network = IPNetwork.Parse(value);
                    if (network.BaseAddress.AddressFamily != AddressFamily.InterNetwork)
                        throw new InvalidDataException("内置国内 IP 快照只能包含 IPv4。");
                    networks.Add(network);
                }
            }
        // Both snapshots must contribute at least one entry, or the catalog is never built.
        if (count == 0 || networks.Count == 0)
            throw new InvalidDataException("内置国内规则快照为空。");
        // Address rules are passed on exactly as read, because they need no trailing-dot variants.
        return new Catalog(copy, addressRules, exact, suffixes, regexes, [.. networks], count);
    }

    private static JsonElement[] ReadRules(string name)
    {
        using var stream = typeof(BuiltInRuleCatalog).Assembly.GetManifestResourceStream(
            "TeamTunnel.Core.Rules." + name) ??
            throw new InvalidDataException("缺少内置国内规则快照。");
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("rules").EnumerateArray()
            .Select(rule => rule.Clone()).ToArray();
    }

    private sealed record Catalog(List<Dictionary<string, string[]>> DomainRules, JsonElement[] AddressRules,
        HashSet<string> ExactDomains, HashSet<string> DomainSuffixes,
        List<Regex> DomainRegexes, IPNetwork[] Networks, int DomainCount);
}
