/*
 * Builds the text graph's result from the query result held by the base table handler. Rows come
 * only from a "values" data config that has data. Keys containing "_ExtraHints_" are removed from
 * each row, and rows left empty are dropped. When rows were produced, the result carries them,
 * custom hints from the first query result and the cache state name. Otherwise Values is null and
 * hints are added only when extra hints are configured.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class TextGraphTypeHandler : BaseTableGraphTypeHandler
{
    public override GraphType GraphType => GraphType.text;

    public TextGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
    {
    }

    public TextGraphTypeHandler() { }

    public override Task<BaseGraphResult> GetResultAsync()
    {
        // A missing key leaves _dataConfig null, and the check below then gives no rows, the same
        // as an empty config.
        DataConfigs.TryGetValue("values", out var _dataConfig);
        List<Dictionary<string, GraphResultValue>> results = new();

        if (_dataConfig is not null && _dataConfig.Data.Any())
        {
            results = GetQueryResultRepresentation();
        }

        // The count is taken before hint keys and empty rows are removed. Rows holding only hint
        // keys still take this branch and end up as an empty Values list, not null.
        if (results.Count > 0)
        {
            foreach (Dictionary<string, GraphResultValue> result in results)
            {
                foreach (string key in result.Keys.Where(key => key.Contains("_ExtraHints_")))
                {
                    result.Remove(key);
                }
            }

            // remove empty rows
            results.RemoveAll(dict => !dict.Any());


            TextGraphResult dataResult = new()
            {
                Values = results,
                CustomHints = GetCustomHintsList(QueryResult.QueryData.QueryResult[0])
            };

            return Task.FromResult(new BaseGraphResult()
            {
                Data = dataResult,
                QueryStrings = new[] { QueryString },
                FromCache = Enum.GetName(typeof(FromCacheState), QueryResult.FromCache)
            });
        }
        else
        {
            TextGraphResult dataResult = new()
            {
                Values = null
            };
            if (DataConfigAdditional.ExtraHints is not null)
            {
                dataResult.CustomHints = GetCustomHintsList(QueryResult.QueryData.QueryResult[0]);
            }


            // Unlike the populated branch, FromCache is left unset here.
            return Task.FromResult(new BaseGraphResult()
            {
                Data = dataResult,
                QueryStrings = new[] { QueryString }
            });
        }


    }

    public override IBaseGraphData GetEmptyGraphData()
    {
        return new TextGraphResult();
    }
}
