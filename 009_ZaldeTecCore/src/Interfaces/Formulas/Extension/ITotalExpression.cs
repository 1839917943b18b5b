/*
 * Total grouping as an ordered list of integer-to-string pairs, in which keys may repeat.
 */
namespace ZaldeTec.Core.Interfaces.Formulas.Extension;

public interface ITotalExpression
{
    public List<KeyValuePair<int, string>> TotalGrouping { get; set; }
}
