using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.Paginator;

/// <summary>
/// A request for one page of the options of a filter field, with search text, the filter's
/// display condition and the flat data configs that condition refers to.
/// </summary>
public class FilterOptionsInputPaginator : BasePaginator
{
    public FilterOptionsInput FilterOptionsInput { get; set; } = new();

    public ConditionalDisplayViewModel? ConditionalDisplayViewModel { get; set; }

    public Dictionary<string, TypeProperties> FlatDataConfig { get; set; } = new();
}

/// <summary>
/// The filter field whose options are asked for, and the state of the dashboard around it.
/// </summary>
public class FilterOptionsInput
{
    public int ApplicationId { get; set; }

    public int FieldId { get; set; }

    public FilterType? FilterType { get; set; }

    /// <summary>
    /// Filter groups set on the dashboard; each inner list is one group.
    /// </summary>
    public List<List<DataConfigItem>> DataFilters { get; set; } = new();

    public List<DataConfigItem> DataSort { get; set; } = new();

    public List<VariableOverride>? VariableOverrides { get; set; }

    /// <summary>
    /// The checked values of the filter.
    /// </summary>
    public List<string>? Values { get; set; }

    public bool? HideEmptyDimensions { get; set; }
}
