using System.Net;

namespace TeamTunnel.Core;

public static class ProfileValidator
{
    /// <summary>Throws ArgumentException with a message the window can show as it is.</summary>
    public static void Validate(RoutingProfile profile, bool allowEmptyExits)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.SchemaVersion != 1) throw new ArgumentException("配置版本不受支持。");
        if (profile.ProxyPort is < 1024 or > 65535) throw new ArgumentException("本地代理端口无效。");
        // Lists can come back null from a hand-edited JSON file.
        if (profile.Exits is null || profile.DirectDomains is null || profile.ProxyDomains is null)
            throw new ArgumentException("配置缺少节点或分流列表。");
        if (profile.Exits.Count == 0 && !allowEmptyExits) throw new ArgumentException("没有可用节点，请联系管理员。");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var exit in profile.Exits)
        {
            if (exit is null || string.IsNullOrWhiteSpace(exit.Id) || !ids.Add(exit.Id)
                || string.IsNullOrWhiteSpace(exit.Name) || !IsDomain(exit.Address, true)
                || exit.Port is < 1 or > 65535)
                throw new ArgumentException("节点信息不完整或重复。");
        }
        if (profile.Exits.Count == 0 ? profile.SelectedExitId != "" : !ids.Contains(profile.SelectedExitId ?? ""))
            throw new ArgumentException("所选节点不存在。");
        if (!profile.DirectDomains.Concat(profile.ProxyDomains).All(domain => IsDomain(domain, false)))
            throw new ArgumentException("分流规则含无效域名。");
        if (profile.DirectDomains.Intersect(profile.ProxyDomains, StringComparer.Ordinal).Any())
            throw new ArgumentException("同一域名不能同时直连和走代理。");
    }

    /// <summary>
    /// A lower-case DNS name of letters, digits and hyphens whose last label is not all digits;
    /// with allowAddress an IP literal in its canonical form passes too.
    /// </summary>
    public static bool IsDomain(string value, bool allowAddress)
    {
        if (string.IsNullOrEmpty(value)) return false;
        if (IPAddress.TryParse(value, out var address))
            return allowAddress && address.ToString() == value;
        if (value.Length > 253) return false;
        var labels = value.Split('.');
        return labels.All(label => label.Length is >= 1 and <= 63
                                   && label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
                                   && label[0] != '-' && label[^1] != '-')
               && !labels[^1].All(char.IsAsciiDigit);
    }

    /// <summary>True when host is the domain itself or a name under it.</summary>
    public static bool MatchesDomain(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}
