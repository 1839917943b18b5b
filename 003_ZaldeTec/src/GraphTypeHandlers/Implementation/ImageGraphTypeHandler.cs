/*
 * Produces an image widget result. The relative path of the first uploaded file becomes the image,
 * and when extra hints are configured they are taken from the first row of the query result. No
 * query string is attached to this result.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System.Threading.Tasks;
using ZaldeTec.Services;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class ImageGraphTypeHandler : AbstractExtraHintedGraphTypeHandler
{
    public override GraphType GraphType => GraphType.image;

    public ImageGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional,
        QueryResult queryResult)
        : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public ImageGraphTypeHandler()
    {
    }

    public override Task<BaseGraphResult> GetResultAsync()
    {
        var baseGraphResult = new BaseGraphResult();

        var imageGraphResult = new ImageGraphResult();

        var uploadUrls = DataConfigAdditional.Uploads;
        // With no uploads the image stays unset and the result is still returned.
        if (uploadUrls != null && uploadUrls.Count > 0)
        {
            var imageUrl = FilesService.GetImageRelativeUriPath(DataConfigAdditional.Uploads.First());
            imageGraphResult.Image = imageUrl;
        }

        if (DataConfigAdditional.ExtraHints != null)
        {
            // Only the first row is read for hints, whatever the row count.
            imageGraphResult.CustomHints = GetCustomHintsList(QueryResult.QueryData.QueryResult.Values.ToArray()[0]);
        }

        baseGraphResult.Data = imageGraphResult;
        return Task.FromResult(baseGraphResult);
    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new ImageGraphResult();
    }
}
