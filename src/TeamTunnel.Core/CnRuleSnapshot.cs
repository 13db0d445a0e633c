using System.Text.RegularExpressions;

namespace TeamTunnel.Core;

public sealed partial class CnRuleSnapshot
{
    /// <summary>
    /// Parse validates each pattern against the safe grammar; the constructor compiles the
    /// widened "\.?$" forms, which that grammar would refuse, without the check.
    /// </summary>
    private static Regex CompileRegex(string pattern, bool validate)
    {
        if (validate && !SafeDomainRegex.IsMatch(pattern))
            throw new InvalidDataException("国内正则规则含不安全的写法。");
        return new Regex(pattern, RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            TimeSpan.FromMilliseconds(100));
    }
}
