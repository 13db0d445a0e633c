/*
 * Parses and validates routing rule documents into immutable objects: administrator domain
 * overrides and a Chinese domain and address snapshot. Both parsers go through RuleJson, which
 * caps size and depth, rejects duplicate property names, demands an exact field set and checks
 * schemaVersion and revision. Each parser then bounds and checks its own lists, and every
 * rejection surfaces as InvalidDataException. CnRuleSnapshot keeps lookup sets, regexes and parsed
 * networks for IsChinaDomain and IsChinaAddress, and emits the same material as inline rule sets.
 */
using System.Buffers.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace TeamTunnel.Core;

/// <summary>Immutable routing material consumed by sing-box.</summary>
public sealed record RoutingRuleSet(CnRuleSnapshot? China = null, RoutingOverrides? Overrides = null);

/// <summary>Administrator corrections; invalid or conflicting domains are rejected.</summary>
public sealed class RoutingOverrides
{
    private RoutingOverrides(long revision, string[] direct, string[] proxy)
    { Revision = revision; DirectDomains = Array.AsReadOnly(direct); ProxyDomains = Array.AsReadOnly(proxy); }
    public long Revision { get; }
    public IReadOnlyList<string> DirectDomains { get; }
    public IReadOnlyList<string> ProxyDomains { get; }

    /// <summary>
    /// Requires exactly schemaVersion, revision, directDomains and proxyDomains, and revision may
    /// be 0. Each list takes up to 10,000 unique strings of 1 to 253 characters. Domain validity
    /// and direct/proxy conflicts are left to ProfileValidator, whose ArgumentException becomes
    /// InvalidDataException.
    /// </summary>
    public static RoutingOverrides Parse(ReadOnlyMemory<byte> bytes)
    {
        using var document = RuleJson.Parse(bytes);
        var root = document.RootElement;
        RuleJson.Fields(root, "schemaVersion", "revision", "directDomains", "proxyDomains");
        var revision = RuleJson.Revision(root, allowZero: true);
        var direct = RuleJson.Strings(root.GetProperty("directDomains"), 10_000, 253);
        var proxy = RuleJson.Strings(root.GetProperty("proxyDomains"), 10_000, 253);
        try
        {
            ProfileValidator.Validate(new RoutingProfile
                {
                    DirectDomains = direct.ToList(),
                    ProxyDomains = proxy.ToList(),
                }, true);
        }
        catch (ArgumentException)
        { throw new InvalidDataException("管理员分流规则含无效或冲突域名。"); }
        return new(revision, direct, proxy);
    }
}

/// <summary>Parsed, bounded Chinese-domain and Chinese-address rule material.</summary>
public sealed partial class CnRuleSnapshot
{
    /// <summary>
    /// A Chinese CIDR is refused if it overlaps any of these blocks in either direction.
    /// </summary>
    private static readonly IPNetwork[] NonPublicNetworks = new[]
    {
        "0.0.0.0/8","10.0.0.0/8","100.64.0.0/10","127.0.0.0/8","169.254.0.0/16","172.16.0.0/12",
        "192.0.0.0/24","192.0.2.0/24","192.88.99.0/24","192.168.0.0/16","198.18.0.0/15",
        "198.51.100.0/24","203.0.113.0/24","224.0.0.0/3"
    }.Select(IPNetwork.Parse).ToArray();
    /// <summary>
    /// RuleJson.Parse applies this 4 MiB cap to both kinds of rule document.
    /// </summary>
    public const int MaximumBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Per-rule lists as emitted for sing-box, with trailing-dot variants added; the lookup sets
    /// below hold the raw values.
    /// </summary>
    private readonly List<Dictionary<string, string[]>> domainRules;
    private readonly string[] cidrs;
    private readonly IPNetwork[] networks;
    private const string DomainRegexSyntax = @"\^?(?:(?:[a-z0-9-]|\\[.dw]|\.|\[0-9\]|\[a-e0-9\])(?:\+|\{[1-9][0-9]?\})?|\((?:[a-z0-9-]|\\\.)+(?:\|(?:[a-z0-9-]|\\\.)+)+\))+\$";
    private readonly HashSet<string> exact = new(StringComparer.Ordinal);
    private readonly HashSet<string> suffixes = new(StringComparer.Ordinal);
    private readonly List<System.Text.RegularExpressions.Regex> regexes = new();
    public long Revision { get; }
    /// <summary>
    /// Counts the submitted values, not the trailing-dot copies.
    /// </summary>
    public int DomainCount { get; }
    public int IpRangeCount => networks.Length;

    /// <summary>
    /// Builds lookup state from input Parse has already checked. Regex values ending in $ become
    /// ...\.?$ so a trailing-dot name also matches: ^a\.cn$ turns into ^a\.cn\.?$. domain and
    /// domain_suffix values enter the exact and suffix sets unchanged, while the emitted copy
    /// doubles each one, so ["a.cn"] becomes ["a.cn", "a.cn."].
    /// </summary>
    private CnRuleSnapshot(long revision, List<Dictionary<string, string[]>> rules, string[] addresses)
    {
        Revision = revision; cidrs = addresses;
        networks = addresses.Select(IPNetwork.Parse).ToArray();
        domainRules = new();
        foreach (var rule in rules)
        {
            var copy = new Dictionary<string, string[]>();
            foreach (var (kind, values) in rule)
            {
                DomainCount += values.Length;
                if (kind == "domain_regex")
                {
                    var expanded = values.Select(value =>
                        value.EndsWith('$') ? value[..^1] + @"\.?$" : value).ToArray();
                    regexes.AddRange(expanded.Select(pattern => CompileRegex(pattern, false)));
                    copy.Add(kind, expanded);
                }
                else
                {
                    (kind == "domain" ? exact : suffixes).UnionWith(values);
                    copy.Add(kind, values.SelectMany(value => new[] { value, value + "." }).ToArray());
                }
            }
            domainRules.Add(copy);
        }
    }

    /// <summary>
    /// Requires 1 to 1024 domain rules. Each rule is an object using only domain, domain_suffix and
    /// domain_regex, with at least one non-empty list. Across all rules there may be at most
    /// 100,000 values and 128 regexes, and no domain value may start with two dots.
    /// </summary>
    public static CnRuleSnapshot Parse(ReadOnlyMemory<byte> bytes)
    {
        using var document = RuleJson.Parse(bytes);
        var root = document.RootElement;
        RuleJson.Fields(root, "schemaVersion", "revision", "domainRules", "ipCidrs");
        var revision = RuleJson.Revision(root);
        var domainElement = root.GetProperty("domainRules");
        if (domainElement.ValueKind != JsonValueKind.Array || domainElement.GetArrayLength() is < 1 or > 1024)
            throw new InvalidDataException("国内域名规则条数无效。");
        var rules = new List<Dictionary<string, string[]>>();
        int total = 0, regexCount = 0;
        foreach (var element in domainElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("国内域名规则格式无效。");
            var rule = new Dictionary<string, string[]>();
            foreach (var kind in element.EnumerateObject())
            {
                if (kind.Name is not "domain" and not "domain_suffix" and not "domain_regex")
                    throw new InvalidDataException("国内规则包含不允许的字段。");
                var values = RuleJson.Strings(kind.Value, 100_000,
                    kind.Name == "domain_regex" ? 256 : 254);
                // The counter is updated inside the condition, so the 128 limit spans all rules,
                // not one rule.
                if (kind.Name == "domain_regex" && (regexCount += values.Length) > 128)
                    throw new InvalidDataException("国内正则规则过多。");
                total += values.Length;
                if (total > 100_000) throw new InvalidDataException("国内域名库条目过多。");
                foreach (var value in values)
                {
                    if (kind.Name == "domain_regex") CompileRegex(value, true);
                    else if (!ProfileValidator.IsDomain(kind.Name == "domain_suffix"
                                 ? value.TrimStart('.') : value, false)
                             || value.StartsWith("..", StringComparison.Ordinal))
                        throw new InvalidDataException("国内规则包含无效域名。");
                }
                rule.Add(kind.Name, values);
            }
            if (!rule.Values.Any(values => values.Length > 0))
                throw new InvalidDataException("不接受没有实际匹配条件的国内域名规则。");
            rules.Add(rule);
        }
        var addresses = RuleJson.Strings(root.GetProperty("ipCidrs"), 50_000, 18);
        // At least one domain value and one address are required.
        if (total == 0 || addresses.Length == 0) throw new InvalidDataException("国内规则库为空。");
        foreach (var value in addresses)
        {
            if (!IPNetwork.TryParse(value, out var network)
                || network.BaseAddress.AddressFamily != AddressFamily.InterNetwork
                || network.PrefixLength is < 8 or > 32
                || network.ToString() != value
                || NonPublicNetworks.Any(block => block.Contains(network.BaseAddress)
                                                   || network.Contains(block.BaseAddress)))
            {
                throw new InvalidDataException("国内地址库含无效、非公网或过宽网段。");
            }
        }
        return new(revision, rules, addresses);
    }

    /// <summary>
    /// NonBacktracking keeps matching linear in the pattern length, with a 100 ms cap on top.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex
        SafeDomainRegex = new(@"\A" + DomainRegexSyntax + @"\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
                | System.Text.RegularExpressions.RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Emits inline rule sets tagged cn-domains and cn-addresses that carry the stored lists
    /// themselves.
    /// </summary>
    internal object[] InlineRuleSets() => new object[]
    {
        new { type = "inline", tag = "cn-domains", rules = domainRules },
        new { type = "inline", tag = "cn-addresses", rules = new[] { new { ip_cidr = cidrs } } }
    };

    internal bool IsChinaAddress(IPAddress address) => networks.Any(network => network.Contains(address));

    /// <summary>
    /// Checks exact names, then each dot-separated suffix, then regexes. For a.b.cn the loop tries
    /// a.b.cn, then b.cn and .b.cn, then cn and .cn, so either b.cn or .b.cn as a suffix entry
    /// matches it. The dotted form is never tried for the whole host.
    /// </summary>
    internal bool IsChinaDomain(string host)
    {
        if (exact.Contains(host)) return true;
        for (var start = 0; start < host.Length;)
        {
            if (suffixes.Contains(host[start..]) || (start > 0 && suffixes.Contains("." + host[start..])))
                return true;
            var dot = host.IndexOf('.', start);
            if (dot < 0) break;
            start = dot + 1;
        }
        // Regex rules are the sole regex authority; preserving their native
        // anchors prevents a plain substring from affecting routing privacy.
        return regexes.Any(regex => regex.IsMatch(host));
    }
}

internal static class RuleJson
{
    /// <summary>
    /// Accepts 1 byte to 4 MiB with nesting depth at most 8, and rejects duplicate property names
    /// anywhere. The document is disposed if that check fails; on success the caller owns it and
    /// must dispose it. Malformed JSON is rethrown as InvalidDataException.
    /// </summary>
    internal static JsonDocument Parse(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length is < 1 or > CnRuleSnapshot.MaximumBytes)
            throw new InvalidDataException("分流规则大小无效。");
        try
        {
            var document = JsonDocument.Parse(bytes,
                new JsonDocumentOptions { MaxDepth = 8 });
            try { UniqueFields(document.RootElement); return document; }
            catch { document.Dispose(); throw; }
        }
        catch (JsonException) { throw new InvalidDataException("分流规则不是有效 JSON。"); }
    }

    /// <summary>
    /// Duplicates are already rejected, so an equal count with every name present means the object
    /// has exactly these properties, in any order.
    /// </summary>
    internal static void Fields(JsonElement element, params string[] required)
    {
        if (element.ValueKind != JsonValueKind.Object
            || element.EnumerateObject().Count() != required.Length
            || required.Any(name => !element.TryGetProperty(name, out _))) throw new InvalidDataException("分流规则字段不符。");
    }

    /// <summary>
    /// schemaVersion must be 1. revision must be an integer from 1 (or 0 when allowZero) up to
    /// 9,007,199,254,740,991, which is 2^53 − 1.
    /// </summary>
    internal static long Revision(JsonElement element, bool allowZero = false)
    {
        var schemaElement = element.GetProperty("schemaVersion");
        var revisionElement = element.GetProperty("revision");
        if (schemaElement.ValueKind != JsonValueKind.Number
            || !schemaElement.TryGetInt32(out var schema) || schema != 1
            || revisionElement.ValueKind != JsonValueKind.Number
            || !revisionElement.TryGetInt64(out var revision)
            || revision < (allowZero ? 0 : 1) || revision > 9_007_199_254_740_991L)
            throw new InvalidDataException("分流规则版本无效。");
        return revision;
    }

    /// <summary>
    /// Returns the strings in order, each 1 to maxLength characters long and unique under ordinal
    /// comparison. Non-arrays, arrays longer than maximum and non-string items throw.
    /// </summary>
    internal static string[] Strings(JsonElement array, int maximum, int maxLength)
    {
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > maximum)
            throw new InvalidDataException("分流规则列表大小无效。");
        var values = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) throw new InvalidDataException("分流规则条目类型无效。");
            var value = item.GetString()!;
            if (value.Length is < 1 || value.Length > maxLength || !seen.Add(value))
                throw new InvalidDataException("分流规则条目重复或长度无效。");
            values.Add(value);
        }
        return values.ToArray();
    }

    /// <summary>
    /// Recurses through objects and arrays; the MaxDepth of 8 set in Parse bounds the recursion.
    /// </summary>
    private static void UniqueFields(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("分流规则字段重复。");
                UniqueFields(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) UniqueFields(item);
    }
}
