/*
 * Produces image widget data mostly from configuration rather than query rows. The first upload,
 * if there is one, becomes a relative image URI. When extra hints are configured, they are read
 * from the first query result row.
 */
using ZaldeTec.GraphTypeHandlers.Attributes;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ImageGraphTypeHandler : AbstractExtraHintedGraphTypeHandler
{
    public override GraphType GraphType => GraphType.image;

    public ImageGraphTypeHandler(System.Collections.Generic.Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult) { }
    public ImageGraphTypeHandler() : base() { }

    public override Task<BaseGraphResult> GetResultAsync()
    {
        BaseGraphResult result = new BaseGraphResult();
        ImageGraphResult resultData = new ImageGraphResult();

        if (DataConfigAdditional.Uploads != null && DataConfigAdditional.Uploads.Count > 0)
        {
            string image = FilesService.GetImageRelativeUriPath(DataConfigAdditional.Uploads.First());

            resultData.Image = image;
        }

        if (DataConfigAdditional.ExtraHints != null)
        {
            // Requires at least one row; an empty query result makes the [0] index throw.
            resultData.CustomHints = GetCustomHintsList(QueryResult.QueryData.QueryResult.Values.ToArray()[0]);
        }

        // This result sets no query strings or cache state, only the image data.
        result.Data = resultData;
        return Task.FromResult(result);
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new ImageGraphResult();
    }
}
