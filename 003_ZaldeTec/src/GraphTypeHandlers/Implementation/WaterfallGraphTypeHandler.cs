/*
 * Adds a conditional format for the summary bar to a waterfall chart result after the base handler
 * has built it. It looks up a conditional format in the data config by a fixed property key. It
 * then runs a separate totals query through GraphTypeHandlerTotalsHelper and picks the first rule
 * whose formula field in the totals row passes ConditionalService.CheckRuleResult. That rule's key
 * and value are stored under the same fixed key in the first entry of the result's Formats. If any
 * of these pieces is missing, the base result is returned unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class WaterfallGraphTypeHandler : BaseGraphTypeHandler
    {
        /// <summary>
        /// The config lookup and the entry written into the result formats both use this key, so
        /// the two always match.
        /// </summary>
        private const string WaterfallColorsSummaryConditionalFormatKey = "ea2c15458300dc7822330334";

        public override GraphType GraphType
        {
            get { return GraphType.waterfall; }
        }

        public override async Task<BaseGraphResult> GetResultAsync()
        {
            BaseGraphResult result = await base.GetResultAsync();

            // Only CommonGraphResult data carries Formats, so any other data type is returned as
            // the base produced it.
            if (!(result.Data is CommonGraphResult commonGraphResult))
            {
                return result;
            }

            ConditionalFormatViewModel totalFormats = this.GetTotalConditionalFormat();
            // Without a configured summary format the totals query is never run.
            if (totalFormats == null)
            {
                return result;
            }

            GraphTypeHandlerTotalsHelper totalsHelper = new GraphTypeHandlerTotalsHelper(
                DataSource.DataSourceType,
                DatabaseContext,
                QueryDataService,
                DashboardQueryService,
                TotalsDto);
            QueryResult totalsQueryResult = await totalsHelper.GetTotalsAsync(
                "Construct waterFall totals query",
                "Execute waterFall totals query");

            AddTotalConditionalFormats(commonGraphResult, totalsQueryResult, totalFormats);
            return result;
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            return new CommonGraphResult();
        }

        /// <summary>
        /// Matching ignores case, and the method returns null when the additional config or its
        /// format list is null, or when no format matches.
        /// </summary>
        private ConditionalFormatViewModel GetTotalConditionalFormat()
        {
            return DataConfigAdditional?.ConditionalFormatViewModels?
                .FirstOrDefault(format =>
                    string.Equals(format.GraphConfigPropertyKey, WaterfallColorsSummaryConditionalFormatKey, System.StringComparison.OrdinalIgnoreCase));
        }

        private static void AddTotalConditionalFormats(
            CommonGraphResult commonGraphResult,
            QueryResult totalsQueryResult,
            ConditionalFormatViewModel totalFormat)
        {
            // Only the first row of the totals result is read, and an empty result leaves the
            // graph untouched.
            string[] totalsValues = totalsQueryResult.QueryData.QueryResult.Values.FirstOrDefault();
            if (totalsValues == null)
            {
                return;
            }

            FormatValue formatValue = null;
            // Rules come only from the first target and its first data entry, and a null at any
            // step yields no rules.
            IEnumerable<ConditionalFormatRuleViewModel> rules = totalFormat.TargetRelated?
                .FirstOrDefault()?
                .DataRelated?
                .FirstOrDefault()?
                .Rules;
            // Rules are tried in order and the first one that passes wins, so if rules A and B
            // both pass, A's key is used.
            foreach (ConditionalFormatRuleViewModel rule in rules ?? Enumerable.Empty<ConditionalFormatRuleViewModel>())
            {
                int fieldIndex = totalsQueryResult.QueryData.FieldData.FindIndex(x =>
                    string.Equals(x.ColumnName, rule.FormulaFieldKey, System.StringComparison.Ordinal));
                // A rule whose field column is absent from the totals fields is skipped rather
                // than indexing out of range.
                if (fieldIndex < 0 || !ConditionalService.CheckRuleResult(totalsValues[fieldIndex]))
                {
                    continue;
                }

                formatValue = new FormatValue
                {
                    Key = rule.Key,
                    Value = totalsValues[fieldIndex],
                };
                break;
            }

            if (formatValue == null ||
                commonGraphResult.Formats == null ||
                commonGraphResult.Formats.Count == 0)
            {
                return;
            }

            // Only the first Formats entry receives the summary format.
            Dictionary<string, FormatValue> graphFormats = commonGraphResult.Formats.First().Value;
            // An existing entry is overwritten, otherwise a new one is added.
            if (graphFormats.TryGetValue(WaterfallColorsSummaryConditionalFormatKey, out FormatValue existingFormatValue))
            {
                graphFormats[WaterfallColorsSummaryConditionalFormatKey] = formatValue;
                return;
            }

            graphFormats.Add(WaterfallColorsSummaryConditionalFormatKey, formatValue);
        }
    }
}
