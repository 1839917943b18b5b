/*
 * Builds the data for a gauge chart by running one query per configured measure: the current value
 * ("values"), and optionally a minimum ("values_min"), maximum ("values_max") and target
 * ("values_target"). GetResultAsync fetches the value first, because the min and max readers fall
 * back to a range derived from that value when their own config is absent or has no items. Every
 * result is kept as a string, and each executed query string is collected next to it. Custom hints
 * come from the first row of the handler's existing QueryResult, and reference lines are added
 * through the base class. ValidateDataConfig empties any configured categories list.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.BLL.Operations.Interfaces;
using ZaldeTec.Constants.PixFiltersConstants;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseContext.Context;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Formulas;
using ZaldeTec.GraphTypeHandlers.Implementation.Abstract;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Gauges.Abstract;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Gauges;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Gauges.Concrete;
using ZaldeTec.Infrastructure.Models.DataSources;
using ZaldeTec.Infrastructure.Models.Shared;
using ZaldeTec.Interfaces.DashboardQueryService;
using ZaldeTec.Interfaces.DataConfigService;
using ZaldeTec.Interfaces.FilesService;
using ZaldeTec.Interfaces.GraphTypeHandlers;
using ZaldeTec.Interfaces.QueryDataService;
using ZaldeTec.Interfaces.VisualizationSettingsService;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Resources.Localization;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.ViewOptions.Abstract;
using ZaldeTec.TraceEvents;
using System.Globalization;
using System.Text.Json;
using PRINETRO.MetaDB.Models.Abstract;
using ZaldeTec.QueryBuildContext.Context;
using Microsoft.Extensions.Options;
using ZaldeTec.SettingsManagers.Implementation.SettingsKeeper;
using ZaldeTec.SettingsManagers.Implementation.AppSettings;
using ClientCore.Security;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.FormulaItems.Concrete;
using ZaldeTec.DataConfigTuple.DataConfigTuples.Concrete;
using ZaldeTec.Infrastructure.Handlers;
using System.Numerics;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ClickHouse.Client;
using System.Net.Http;
using ZaldeTec.Interfaces.GraphCachingService;
using ZaldeTec.Interfaces.ConstructDashboardItemQueryService;
using ZaldeTec.SerializationTypes.QueryBuilder;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class GaugeGraphTypeHandler : GraphWithReferenceLineHandler
    {
        public override GraphType GraphType => GraphType.Gauge;

        public GaugeGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult) : base(dataConfigs, dataConfigAdditional, queryResult)
        {
        }

        /// <summary>
        /// Parameterless form; the handler's configs and services are then supplied by the
        /// base-class initialisation methods rather than by this constructor.
        /// </summary>
        public GaugeGraphTypeHandler()
        {
        }

        public async override Task<BaseGraphResult> GetResultAsync()
        {
            var resultModel = new BaseGraphResult();
            // The four awaits below run one after another. Min and max take the string returned
            // for the value, so the value must be fetched first.
            var gaugeGraphResultModel = new GaugeGraphResult();
            (gaugeGraphResultModel.Value, var valueQuery) = await GetValue();
            (gaugeGraphResultModel.Min, var minQuery) = await GetMinValue(gaugeGraphResultModel.Value);
            (gaugeGraphResultModel.Max, var maxQuery) = await GetMaxValue(gaugeGraphResultModel.Value);
            (gaugeGraphResultModel.Target, var targetQuery) = await GetTarget();
            // Hints are read from the first row of the handler's own query result, not from any of
            // the per-measure queries above.
            gaugeGraphResultModel.CustomHints = GetCustomHintsList(QueryResult.QueryData.QueryResult[0]);
            await AddReferenceLinesAsync(gaugeGraphResultModel, DataConfigAdditional, FlatDataConfigs);
            resultModel.Data = gaugeGraphResultModel;
            // Order is main query, value, min, max, target. Fallback branches return a null query,
            // and those nulls are dropped here. For example, if only "values" is configured, the
            // array holds the main query, the value query and the target query is absent, so it
            // has two entries.
            resultModel.QueryStrings = new string[] { QueryString, valueQuery, minQuery, maxQuery, targetQuery }.Where(w => w is not null).ToArray();
            return resultModel;
        }

        private async Task<(string Value, string Query)> GetValue()
        {
            // A one-entry config dictionary makes the query select only the value measure.
            var dataConfigs = new Dictionary<string, DataConfig>
            {
                ["values"] = DataConfigs["values"]
            };

            var queryResult = await ExecuteQueryAsync(dataConfigs);

            var queryData = queryResult.QueryData;
            // The measure column is found by matching its alias to the title of the first "values"
            // item. The value is then taken from row 0 at that column's position.
            var measure = queryData.FieldData.First(x => x.ColumnAlias == DataConfigs["values"].Data[0].Properties.Title);
            var index = queryData.FieldData.IndexOf(measure);

            // The raw cell string is returned unparsed; min and max parse it themselves when they
            // need it.
            return (index == -1 ? null : queryData.QueryResult[0][index], queryResult.ExecutedQueryString);
        }

        private async Task<(string MinValue, string Query)> GetMinValue(string value)
        {
            // A minimum is queried only when the key exists and its Data list is non-null and
            // non-empty; otherwise a range is derived from the value.
            var isMinValueExists = DataConfigs.TryGetValue("values_min", out var valuesMinDataConfig);

            if (isMinValueExists && valuesMinDataConfig.Data is not null && valuesMinDataConfig.Data.Count > 0)
            {
                var dataConfigs = new Dictionary<string, DataConfig>
                {
                    ["values_min"] = DataConfigs["values_min"]
                };

                var valueMinQueryResult = await ExecuteQueryAsync(dataConfigs);

                var valueMinQueryData = valueMinQueryResult.QueryData;
                var measure1 = valueMinQueryData.FieldData.First(x => x.ColumnAlias == DataConfigs["values_min"].Data[0].Properties.Title);
                var index1 = valueMinQueryData.FieldData.IndexOf(measure1);

                return (index1 == -1 ? null : valueMinQueryData.QueryResult[0][index1], valueMinQueryResult.ExecutedQueryString);
            }
            else
            {
                // In the fallback, an empty value or one with no detectable decimal culture yields
                // an empty string (not null) and no query.
                if (string.IsNullOrEmpty(value) || !GlobalizationHelper.TryGetDecimalCultureInfo(value, out var cultureInfo))
                {
                    return ("", null);
                }
                if (!decimal.TryParse(value, cultureInfo, out var valueDecimal))
                {
                    return ("", null);
                }

                // setting min value
                if (valueDecimal < 0)
                {
                    // A negative value puts the minimum at twice the value, written in invariant
                    // culture. For example, "-40" gives "-80".
                    return (Convert.ToString(valueDecimal * 2, CultureInfo.InvariantCulture), null);
                }
                else
                {
                    // A zero or positive value puts the minimum at "0".
                    return ("0", null);
                }
            }
        }

        private async Task<(string MaxValue, string Query)> GetMaxValue(string value)
        {
            // Same rule as for the minimum: the query runs only for a present, non-empty
            // "values_max" config.
            var isMaxValueExists = DataConfigs.TryGetValue("values_max", out var valuesMaxDataConfig);

            if (isMaxValueExists && valuesMaxDataConfig.Data is not null && valuesMaxDataConfig.Data.Count > 0)
            {
                var dataConfigs = new Dictionary<string, DataConfig>
                {
                    ["values_max"] = DataConfigs["values_max"]
                };

                var valueMaxQueryResult = await ExecuteQueryAsync(dataConfigs);

                var valueMaxQueryData = valueMaxQueryResult.QueryData;
                var measure1 = valueMaxQueryData.FieldData.First(x => x.ColumnAlias == DataConfigs["values_max"].Data[0].Properties.Title);
                var index1 = valueMaxQueryData.FieldData.IndexOf(measure1);

                return (index1 == -1 ? null : valueMaxQueryData.QueryResult[0][index1], valueMaxQueryResult.ExecutedQueryString);
            }
            else
            {
                if (string.IsNullOrEmpty(value) || !GlobalizationHelper.TryGetDecimalCultureInfo(value, out var cultureInfo))
                {
                    return ("", null);
                }
                if (!decimal.TryParse(value, cultureInfo, out var valueDecimal))
                {
                    return ("", null);
                }

                // setting max value
                if (valueDecimal < 0)
                {
                    // A negative value caps the maximum at "0", so "-40" yields the range -80 to
                    // 0.
                    return ("0", null);
                }
                else
                {
                    // A zero or positive value doubles it for the maximum: "40" yields the range 0
                    // to 80, and "0" yields 0 to 0.
                    return (Convert.ToString(valueDecimal * 2, CultureInfo.InvariantCulture), null);
                }
            }
        }

        private async Task<(string Target, string Query)> GetTarget()
        {
            var isTargetExists = DataConfigs.TryGetValue("values_target", out var valuesTargetDataConfig);

            if (isTargetExists && valuesTargetDataConfig.Data is not null && valuesTargetDataConfig.Data.Count > 0)
            {
                var dataConfigs = new Dictionary<string, DataConfig>
                {
                    ["values_target"] = DataConfigs["values_target"]
                };

                var queryResult = await ExecuteQueryAsync(dataConfigs);

                var queryData = queryResult.QueryData;
                var measure = queryData.FieldData.First(x => x.ColumnAlias == DataConfigs["values_target"].Data[0].Properties.Title);
                var index = queryData.FieldData.IndexOf(measure);

                // Unlike the value reader, a missing target column gives string.Empty rather than
                // null.
                return (index == -1 ? string.Empty : queryData.QueryResult[0][index], queryResult.ExecutedQueryString);
            }
            // With no target config the target is an empty string, and no query string is added.
            return (string.Empty, null);
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            return new GaugeGraphResult();
        }

        /// <summary>
        /// Runs as the base class's config check; here it only clears categories.
        /// </summary>
        protected override void ValidateDataConfig()
        {
            var isCategoriesExist = DataConfigs.TryGetValue("categories", out var categoriesDataConfig);
            if (isCategoriesExist)
            {
                var nodeDataConfig = categoriesDataConfig.Data;

                if (nodeDataConfig is not null && nodeDataConfig.Count > 0)
                {
                    // The shared DataConfig is changed in place: a non-empty categories list is
                    // swapped for a new empty one. A missing key or a null list is left untouched.
                    categoriesDataConfig.Data = new List<DataConfigItem>();
                }
            }
        }
    }
}
