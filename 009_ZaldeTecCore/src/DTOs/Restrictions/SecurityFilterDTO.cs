/*
 * Mutable filter on one attribute, with a filter type, its values and an optional join.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.DTOs.Restrictions;

public class SecurityFilterDTO
{
    public string Attribute { get; set; } = null!;

    public FilterType FilterType { get; set; }

    public List<string> Values { get; set; } = null!;

    public FilterJoinType? Join { get; set; }
}
