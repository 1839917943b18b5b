/*
 * One comparison leaf. It applies a filter type to a field of a named data set against a list of
 * values. The visitor has already removed the delimiters from the names and the quotes from the
 * values.
 */
using ZaldeTec.UrlFilters.Enums;

namespace ZaldeTec.UrlFilters.Models;

public class OperationNode :
    FilterNode
{
    public OperationNode(UrlFilterType filterType, string dataSetName, string field, IEnumerable<string> values)
    {
        FilterType = filterType;
        DataSetName = dataSetName;
        Field = field;
        Values = values;
    }

    public UrlFilterType FilterType { get; set; }
    public string DataSetName { get; set; }
    public string Field { get; }
    public IEnumerable<string> Values { get; }
}
