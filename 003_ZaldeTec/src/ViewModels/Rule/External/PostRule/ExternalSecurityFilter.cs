/*
 * Describes one external rule security filter: attribute, filter type, values and optional join.
 */
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Rule.External.PostRule;

public sealed record ExternalSecurityFilter
{
    public string Attribute { get; set; }

    public ExternalFilterType FilterType { get; set; }

    public List<string> Values { get; set; }

    public ExternalFilterJoinType? Join { get; set; }
}
