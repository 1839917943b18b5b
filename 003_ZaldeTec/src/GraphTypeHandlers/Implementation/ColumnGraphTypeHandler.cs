/*
 * Column charts reuse the base handler's common result, wrap it in a BarGraphResult and add
 * reference lines to that wrapper. AddSeries attaches conditional formats to a series only when
 * conditional format source fields are configured.
 */
using ZaldeTec.Database.Models.DashboardItem;
namespace ZaldeTec.GraphTypeHandlers.Implementation;

using Database.Models.Enums;
using SerializationTypes.GraphResults;
using SerializationTypes.GraphResults.Concrete;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Specific graph type handler for column graph type
/// </summary>
public sealed class ColumnGraphTypeHandler : GraphWithReferenceLineHandler
{
    public override GraphType GraphType => GraphType.column;

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new CommonGraphResult();
    }

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        BaseGraphResult result = await base.GetResultAsync();
        BarGraphResult data = new BarGraphResult(result.Data as CommonGraphResult);

        // Reference lines are added to the BarGraphResult wrapper, which then replaces the base
        // Data.
        await AddReferenceLinesAsync(data, DataConfigAdditional, FlatDataConfigs);

        // Save result
        result.Data = data;
        return result;
    }

    protected override void AddSeries(CommonGraphResult commonGraphData, CategoryElement categoryElement, string[] row, string name, string value)
    {
        Dictionary<string, FormatValue> formats = new Dictionary<string, FormatValue>();
        // Formats are computed only when source fields exist; an empty dictionary is stored as a
        // null Format.
        if (DataConfigAdditional.ConditionalFormatSourceFields is { Count: > 0 })
        {
            formats = GetFormats(row, name);
        }

        categoryElement.Series.Add(new SeriesElement
        {
            Name = name,
            Format = formats.Count > 0 ? formats : null,
            Value = value
        });
    }
}
