/*
 * Builds pie-chart results from the base handler's common result: it moves the configured "other"
 * category to the end and wraps the data in a PieGraphResult. When a totals mode is set, untitled
 * formula measures get titles from a hash of their formula, and a separate totals query runs
 * through GraphTypeHandlerTotalsHelper. The hashed titles are then passed to
 * ReplaceHashCodeTitlesToFormulaOnMeasures and the single totals row is stored on the result.
 * Titles must be set before that query runs.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Formulas.Exceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public class PieGraphTypeHandler : BaseGraphTypeHandler
    {
        public override GraphType GraphType => GraphType.pie;

        public PieGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, Dictionary<string, DataConfigItem>? flatDataConfig = null)
            : base(dataConfigs, dataConfigAdditional, queryResult)
        {
            this.FlatDataConfigs = flatDataConfig;
        }

        public PieGraphTypeHandler()
        {
        }

        public override async Task<BaseGraphResult> GetResultAsync()
        {
            var result = await base.GetResultAsync();

            if (result.Data is CommonGraphResult pieData)
            {
                // With no category list there is nothing to reorder or total, so the base result
                // goes back unchanged.
                if (pieData.Categories == null)
                    return result;

                // OfType keeps only non-null CategoryElement entries, so any other entries are
                // dropped when the list is written back.
                var categories = pieData.Categories.OfType<CategoryElement>().ToList();

                if (DataConfigAdditional.DataTop is not null)
                {
                    // Only the first category named with the top-N other alias moves: A, Other, B
                    // becomes A, B, Other.
                    var otherItemIndex = categories.FindIndex(item => item?.Name == DataConfigAdditional.DataTop.Properties.OtherAlias);
                    if (otherItemIndex != -1)
                    {
                        var item = categories[otherItemIndex];
                        categories.RemoveAt(otherItemIndex);
                        categories.Add(item);
                    }
                }

                pieData.Categories = categories.Cast<object>().ToList();

                var pieGraphResult = new PieGraphResult(pieData);
                result.Data = pieGraphResult;

                // Without a totals mode the result carries no totals and only the base query
                // strings.
                if (DataConfigAdditional.TotalsMode == null)
                    return result;

                var totalDataConfigs = DataConfigAdditional?.ExtraHints?.FlatDataConfigs?.Values ?? Enumerable.Empty<DataConfigItem>();
                var measures = totalDataConfigs.Where(x => x != null && x.Type == ConfigValueType.formula);
                foreach (var measure in measures)
                {
                    // Items are edited in place. Re-hashing titles already marked as hashed keeps
                    // them in step with the current formula.
                    if (string.IsNullOrEmpty(measure.Properties.Title) || measure.Properties.IsHashCodeTitle)
                    {
                        measure.Properties.Title = CryptographyHelper.GetHash(
                            measure.Properties.Formula).Substring(0, 15
                        );
                        measure.Properties.IsHashCodeTitle = true;
                    }
                }

                // The two strings label the construct and execute steps of the totals query.
                var totalQueryResult = await new GraphTypeHandlerTotalsHelper(DataSource.DataSourceType, DatabaseContext, QueryDataService, DashboardQueryService, TotalsDto)
                                     .GetTotalsAsync("Construct pie totals query", "Execute pie totals query");

                if (DataConfigAdditional?.ExtraHints?.FlatDataConfigs is not null)
                {
                    totalQueryResult.ReplaceHashCodeTitlesToFormulaOnMeasures(DataConfigAdditional.ExtraHints?.FlatDataConfigs?.Values);
                }

                // With no fields, Totals stays unset and no query string is added.
                if (totalQueryResult.QueryData.FieldData.Count > 0)
                {
                    // Single throws unless the representation holds exactly one row; the totals
                    // query string goes after the base ones.
                    pieGraphResult.Totals = GetQueryResultRepresentation(totalQueryResult.QueryData).Single();

                    result.QueryStrings.Add(totalQueryResult.ExecutedQueryString!);
                }
            }

            return result;
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            return new CommonGraphResult();
        }
    }
}
