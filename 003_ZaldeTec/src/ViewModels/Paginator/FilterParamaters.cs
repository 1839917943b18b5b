/*
 * Paging request extended with filter and sort lists, serialized as "filters" and "sort" and left
 * out of written JSON when null.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Paginator;

public class FilterParamaters : PagingParameters
{
    [JsonPropertyName("filters")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<FilterViewModel> Filters { get; set; }

    [JsonPropertyName("sort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SortViewModel> Sort { get; set; }
}
