/*
 * Produces bar-graph results by wrapping the common graph result from the base handler in a
 * BarGraphResult and then adding reference lines to it. Each series element gets per-series
 * conditional formats only when conditional-format source fields are configured.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using System.Collections.Generic;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using System.Threading.Tasks;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class BarGraphTypeHandler : GraphWithReferenceLineHandler
{
    public override GraphType GraphType => GraphType.bar;

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new CommonGraphResult();
    }

    public override async Task<BaseGraphResult> GetResultAsync()
    {
        var datacOreResult = await base.GetResultAsync();

        // The base result's Data is expected to be a CommonGraphResult; BarGraphResult is built
        // from it.
        var data = new BarGraphResult((datacOreResult.Data as CommonGraphResult)!);

        // Reference lines are added after the common data has been built and before the wrapped
        // data replaces the original.
        await AddReferenceLinesAsync(data, DataConfigAdditional, FlatDataConfigs);

        datacOreResult.Data = data;

        return datacOreResult;
    }

    protected override void AddSeries(CommonGraphResult commonGraphData, CategoryElement categoryElement, string[] row, string name, string value)
    {
        Dictionary<string, FormatValue> formats = new Dictionary<string, FormatValue>();
        List<DataConfigItem> list = DataConfigAdditional.ConditionalFormatSourceFields;
        // Row-level formats are computed only when conditional-format source fields exist.
        if (list != null && list.Count > 0)
        {
            formats = GetFormats(row, name);
        }

        categoryElement.Series.Add(new SeriesElement()
        {
            Name = name,
            Format = formats.Count > 0 ? formats : null,
            Value = value,
        });
    }
}
