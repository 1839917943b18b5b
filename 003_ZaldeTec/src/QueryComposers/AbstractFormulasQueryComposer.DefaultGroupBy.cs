using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.QueryComposers;

// GetDefaultGroupByDataConfig of the older piece AbstractFormulasQueryComposer.2.cs (kept out as a
// repeat), which the current .6 piece calls.
public partial class AbstractFormulasQueryComposer
{
    /// <summary>
    /// Categories start with the group-by pairs in order. An extra item is added for an id that
    /// occurs more than once among dimension configs under a title not already used. For example,
    /// with {5:"Region"} and dimension items (5,"Region") and (5,"Area"), the categories are
    /// Region and Area.
    /// </summary>
    private Dictionary<string, DataConfig> GetDefaultGroupByDataConfig(Dictionary<int, string> groupByIdArray)
    {
        var groupByDataConfigs = new Dictionary<string, DataConfig>();
        List<DataConfigItem> categoriesItems = [.. groupByIdArray
            .Select(pair => new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
            {
                Id = pair.Key,
                Title = pair.Value
            }))];
        DataConfigItem[] items = DataConfigs.Values
            .Where(conf => conf.Type == GraphDataConfigSchemaType.dimensions)
            .SelectMany(conf => conf.Data)
            .Where(item => groupByIdArray.ContainsKey(item.Properties.Id))
            .GroupBy(gr => gr.Properties.Id)
            .Where(gr => gr.Count() > 1)
            .SelectMany(gr => gr)
            .Where(item => !groupByIdArray.Values.Contains(item.Properties.Title))
            .Select(item => new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
            {
                Id = item.Properties.Id,
                Title = item.Properties.Title
            }))
            .ToArray();
        categoriesItems.AddRange(items);
        groupByDataConfigs.Add("categories", new DataConfig(GraphDataConfigSchemaType.dimensions, categoriesItems));
        return groupByDataConfigs;
    }
}
