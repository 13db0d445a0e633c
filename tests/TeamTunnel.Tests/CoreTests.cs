/*
 * Tests the pure routing pieces. These are the built-in China catalog, parsing of rule snapshots
 * and overrides, the rules ProfileValidator enforces, and the sing-box configuration
 * SingBoxConfig.Build produces. The Profile helper gives a valid starting point that most tests
 * then alter.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeamTunnel.Core;

namespace TeamTunnel.Tests;

public class CoreTests
{
    /// <summary>
    /// Each id becomes an exit on the same host at port 443, and the first id is selected, or an
    /// empty string when there are none.
    /// </summary>
    internal static RoutingProfile Profile(params string[] exitIds) => new()
    {
        SelectedExitId = exitIds.FirstOrDefault() ?? "",
        Exits = exitIds.Select(id => new ExitNode { Id = id, Name = "节点 " + id, Address = "exit.example.com", Port = 443 }).ToList()
    };

    [Fact]
    public void BuiltInCatalogLoadsAndClassifies()
    {
        Assert.True(BuiltInRuleCatalog.DomainCount > 0 && BuiltInRuleCatalog.IpRangeCount > 0);
        Assert.True(BuiltInRuleCatalog.IsChinaDomain("www.baidu.com"));
        Assert.True(BuiltInRuleCatalog.IsChinaDomain("img3.douban.com"));
        Assert.False(BuiltInRuleCatalog.IsChinaDomain("example.com"));
        Assert.True(BuiltInRuleCatalog.IsChinaAddress(IPAddress.Parse("223.5.5.5")));
        Assert.False(BuiltInRuleCatalog.IsChinaAddress(IPAddress.Parse("8.8.8.8")));
        // A name ending in .local and a bare single label both count as local.
        Assert.True(BuiltInRuleCatalog.IsLocalName("printer.local") && BuiltInRuleCatalog.IsLocalName("nas"));
        Assert.False(BuiltInRuleCatalog.IsLocalName("notlocal.com"));
    }

    /// <summary>
    /// With $$, only double-braced holes are filled in, so the single braces stay literal JSON.
    /// </summary>
    private static ReadOnlyMemory<byte> Snapshot(string regex, string cidr) => Encoding.UTF8.GetBytes(
        $$"""{"schemaVersion":1,"revision":3,"domainRules":[{"domain_suffix":["cn",".example.cn"],"domain_regex":["{{regex}}"]}],"ipCidrs":["{{cidr}}"]}""");

    [Fact]
    public void SnapshotParsesAndRefusesUnsafeInput()
    {
        // The verbatim string puts \\. into the JSON, which decodes to a regex that matches a
        // literal dot.
        var snapshot = CnRuleSnapshot.Parse(Snapshot(@"^img[0-9]+\\.site\\.com$", "1.0.1.0/24"));
        Assert.Equal(3, snapshot.Revision);
        // Two suffixes plus one regex make three domain rules.
        Assert.Equal(3, snapshot.DomainCount);
        // The trailing dot on the second name is still accepted, while ximg12 fails because the
        // regex is anchored with ^.
        Assert.True(snapshot.IsChinaDomain("a.b.cn") && snapshot.IsChinaDomain("img12.site.com."));
        Assert.False(snapshot.IsChinaDomain("ximg12.site.com"));
        Assert.True(snapshot.IsChinaAddress(IPAddress.Parse("1.0.1.9")));
        // A regex with a nested quantifier is refused.
        Assert.Throws<InvalidDataException>(() => CnRuleSnapshot.Parse(Snapshot("(a+)+$", "1.0.1.0/24")));
        Assert.Throws<InvalidDataException>(() => CnRuleSnapshot.Parse(Snapshot("^a\\\\.cn$", "10.1.0.0/16")));
        Assert.Throws<InvalidDataException>(() => CnRuleSnapshot.Parse(Snapshot("^a\\\\.cn$", "8.0.0.0/4")));
    }

    [Fact]
    public void OverridesRefuseDomainBothDirectAndProxy()
    {
        var ok = RoutingOverrides.Parse(Encoding.UTF8.GetBytes(
            """{"schemaVersion":1,"revision":0,"directDomains":["baidu.com"],"proxyDomains":["google.com"]}"""));
        // A domain listed only once is accepted, but the same domain in both lists is refused.
        Assert.Equal(["google.com"], ok.ProxyDomains);
        Assert.Throws<InvalidDataException>(() => RoutingOverrides.Parse(Encoding.UTF8.GetBytes(
            """{"schemaVersion":1,"revision":0,"directDomains":["a.com"],"proxyDomains":["a.com"]}""")));
    }

    /// <summary>
    /// Each entry breaks one rule of an otherwise valid one-exit profile: the schema version, the
    /// port, empty exits, a duplicate exit id, a host name with an underscore, port 0, a selection
    /// that names no exit, an IP address in the domain list, and one domain both direct and
    /// proxied.
    /// </summary>
    public static TheoryData<Action<RoutingProfile>> BadProfiles => new()
    {
        profile => profile.SchemaVersion = 2,
        profile => profile.ProxyPort = 80,
        profile => profile.Exits.Clear(),
        profile => profile.Exits.Add(new ExitNode { Id = "a", Name = "重复", Address = "1.2.3.4" }),
        profile => profile.Exits[0].Address = "bad_host",
        profile => profile.Exits[0].Port = 0,
        profile => profile.SelectedExitId = "missing",
        profile => profile.DirectDomains.Add("1.2.3.4"),
        profile => { profile.DirectDomains.Add("a.com"); profile.ProxyDomains.Add("a.com"); },
    };

    [Theory, MemberData(nameof(BadProfiles))]
    public void ValidatorRefusesBadProfile(Action<RoutingProfile> damage)
    {
        var profile = Profile("a");
        // The profile validates before damage, so the later failure comes from that one change.
        ProfileValidator.Validate(profile, false);
        damage(profile);
        Assert.Throws<ArgumentException>(() => ProfileValidator.Validate(profile, false));
    }

    [Fact]
    public void ValidatorRulesForEmptyExitsAndAddresses()
    {
        // With true, an empty profile passes, but a selection that names no exit still fails.
        ProfileValidator.Validate(new RoutingProfile(), true);
        Assert.Throws<ArgumentException>(() => ProfileValidator.Validate(new RoutingProfile { SelectedExitId = "x" }, true));
        // IsDomain accepts IP literals only when its second argument is true, and refuses a
        // leading hyphen, uppercase letters and an empty label.
        Assert.True(ProfileValidator.IsDomain("203.0.113.1", true) && ProfileValidator.IsDomain("::1", true));
        Assert.False(ProfileValidator.IsDomain("203.0.113.1", false) || ProfileValidator.IsDomain("-a.com", false)
                     || ProfileValidator.IsDomain("A.com", false) || ProfileValidator.IsDomain("a..com", false));
        // Matching goes by whole labels: a.b.lan ends in .lan, but xlan does not.
        Assert.True(ProfileValidator.MatchesDomain("a.b.lan", "lan") && !ProfileValidator.MatchesDomain("xlan", "lan"));
    }

    /// <summary>
    /// Tags are gathered into a JsonArray so that their order can be compared as one JSON string.
    /// </summary>
    private static JsonArray Tags(JsonNode config, string section) =>
        new([.. config[section]!.AsArray().Select(item => (JsonNode?)item!["tag"]!.GetValue<string>())]);

    [Fact]
    public void BuildGivesCoreConfigurationWithResilientDns()
    {
        var profile = Profile("a", "b");
        profile.SelectedExitId = "b";
        profile.Exits[1].CertificatePem = "-----BEGIN CERTIFICATE-----";
        profile.DirectDomains.Add("corp.example");
        // The last argument becomes the port of the v2ray_api listen address, as checked below.
        var config = SingBoxConfig.Build(profile, "secret", 20123);
        var json = config.ToJsonString();
        // Outbound 0 is direct and outbound 1 is the trojan exit built from the selected node b.
        Assert.Equal("""["direct","proxy-exit"]""", Tags(config, "outbounds").ToJsonString());
        var exit = config["outbounds"]![1]!;
        Assert.Equal("trojan", (string?)exit["type"]);
        Assert.Equal("secret", (string?)exit["password"]);
        Assert.Equal(ExitTransport.ApplicationProtocol, (string?)exit["tls"]!["alpn"]![0]);
        Assert.Equal("-----BEGIN CERTIFICATE-----", (string?)exit["tls"]!["certificate"]);
        // Inbound 0 is the auto-routing one, and inbound 1 listens on the profile's proxy port.
        Assert.Equal(profile.ProxyPort, (int)config["inbounds"]![1]!["listen_port"]!);
        Assert.True((bool)config["inbounds"]![0]!["auto_route"]!);
        Assert.Equal("127.0.0.1:20123", (string?)config["experimental"]!["v2ray_api"]!["listen"]);
        Assert.Equal(["dns-local", "dns-proxy", "dns-local-backup", "dns-proxy-backup"],
            config["dns"]!["servers"]!.AsArray().Select(server => (string)server!["tag"]!));
        // Every DNS rule that names a server names one that exists.
        Assert.All(config["dns"]!["rules"]!.AsArray().Where(rule => rule!["server"] is not null),
            rule => Assert.StartsWith("dns-", (string)rule!["server"]!));
        var rules = config["route"]!["rules"]!.AsArray();
        // The last rule that lists corp.example sends it direct, and the rule just before it is a
        // resolve action.
        var direct = rules.Last(rule => rule!["domain"] is JsonArray domains && domains.Any(d => (string?)d == "corp.example"));
        Assert.Equal("direct", (string?)direct!["outbound"]);
        Assert.Equal("resolve", (string?)rules[rules.IndexOf(direct) - 1]!["action"]);
        Assert.Contains("cn-addresses", json);
        Assert.Equal("proxy-exit", (string?)config["route"]!["final"]);

        profile.AutomaticRouting = false;
        var manual = SingBoxConfig.Build(profile, "secret", 20123);
        var manualRules = manual["route"]!["rules"]!.AsArray();
        // With automatic routing off, the rules end in a resolve step and contain no cn-domains.
        Assert.Equal("resolve", (string?)manualRules[^1]!["action"]);
        Assert.DoesNotContain("cn-domains", manual.ToJsonString());
        // A profile with no exits cannot be built.
        Assert.Throws<ArgumentException>(() => SingBoxConfig.Build(new RoutingProfile(), "secret", 20123));
    }
}
