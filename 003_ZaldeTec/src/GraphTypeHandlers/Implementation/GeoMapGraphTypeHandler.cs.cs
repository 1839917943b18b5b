/*
 * Builds geo map data by running a separate query for each map layer. GetResultAsync first
 * refreshes the column-source entries of FlatDataConfigs from the matching items in DataConfigs.
 * Then, for each Circle or Deformable layer, it copies the configured coordinate, label and
 * (Circle only) size fields and appends a short layer postfix to their titles. It sorts ascending
 * on the nominative fields, then builds and runs the query through DashboardQueryService and
 * QueryDataService. Rows are reshaped into dictionaries keyed by the layer's own field references
 * and stored under the layer key, and distinct executed query strings are collected. Exceptions of
 * the listed types pass through unchanged; any others are wrapped.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.BLL.Operations.Interfaces;
using ZaldeTec.Constants.PixFiltersConstants;
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseContext.Context;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Formulas;
using ZaldeTec.GraphTypeHandlers.Implementation.Abstract;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Geo;
using ZaldeTec.Infrastructure.Models.DashboardGraph.GraphData.Geo.Concrete;
using ZaldeTec.Infrastructure.Models.DataSources;
using ZaldeTec.Interfaces.GraphCachingService;
using ZaldeTec.Interfaces.GraphTypeHandlers;
using ZaldeTec.Interfaces.QueryDataService;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.SerializationTypes.ViewOptions.Abstract;
using ZaldeTec.TraceEvents;
using ClickHouse.Client;
using PRINETRO.MetaDB.Models.Abstract;
using System.Text.Json;
using PRINETRO.MetaDB.Models.Abstract.Infrastructure;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZaldeTec.Infrastructure.Models.Shared;
using System.Net.Http;

namespace ZaldeTec.GraphTypeHandlers.Implementation
{
    public sealed class GeoMapGraphTypeHandler : AbstractGraphTypeHandler
    {
        public override GraphType GraphType => GraphType.GeoMap;

        public GeoMapGraphTypeHandler()
        {
        }

        public GeoMapGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, Dictionary<string, DataConfigItem> flatDataConfigs, string queryString)
            : base(dataConfigs, dataConfigAdditional, queryResult, flatDataConfigs, queryString)
        {
        }

        public override IBaseGraphData GetEmptyGraphData()
        {
            // Empty data is a map result with no layers.
            return new GeoMapGraphResult(new Dictionary<string, GeoMapLayerData>());
        }

        public async override Task<BaseGraphResult> GetResultAsync()
        {
            var resultModel = new BaseGraphResult();

            // Each column-source flat entry is replaced by the first matching item across all
            // DataConfigs. An Id is used when the flat item has a non-default one; otherwise the
            // Title is used. Entries with no match keep their old value.
            foreach (var flatItem in FlatDataConfigs.Where(x => x.Value?.Type == ConfigValueType.ColumnSource))
            {
                var currentValue = DataConfigs.SelectMany(x => x.Value.Data)
                        .FirstOrDefault(x => x.Type == ConfigValueType.ColumnSource &&
                            (flatItem.Value?.Properties?.Id == default && x.Properties.Title == flatItem.Value?.Properties?.Title ||
                            flatItem.Value?.Properties?.Id != default && x.Properties.Id == flatItem.Value?.Properties?.Id));

                if (currentValue != null)
                {
                    FlatDataConfigs[flatItem.Key] = currentValue;
                }
            }

            // Without geo layers the result has no Data and no query strings, although the
            // flat-config refresh above has already run.
            if (DataConfigAdditional?.GeoLayers is null)
            {
                return resultModel;
            }

            Dictionary<string, GeoMapLayerData> geoMapGraphResult = new Dictionary<string, GeoMapLayerData>();
            // A HashSet keeps only one copy of a query string that several layers produce.
            ICollection<string> queryStrings = new HashSet<string>();

            foreach (var layer in DataConfigAdditional.GeoLayers)
            {
                // Each layer starts from an empty config set, so its query holds only that layer's
                // own fields.
                var layerDataConfigs = new Dictionary<string, DataConfig>();

                switch (layer.StructureType)
                {
                    // Circle and Deformable share one path; every other structure type falls to
                    // default and adds nothing to the result.
                    case GeoMapVisualizationStructureItemType.Circle:
                    case GeoMapVisualizationStructureItemType.Deformable:
                        // A layer without Fields is skipped; continue moves on to the next layer.
                        if (layer.Params?.Fields is null)
                        {
                            continue;
                        }

                        var postfix = GetLayerPostfix(layer);

                        // Field references may carry a "flat:" prefix, which is stripped before
                        // the lookup. If the coordinates are empty or not found, the layer is left
                        // out of the result entirely.
                        if (!string.IsNullOrEmpty(layer.Params.Fields.Coordinates) && FlatDataConfigs.TryGetValue(layer.Params.Fields.Coordinates.Replace("flat:", "", StringComparison.Ordinal), out var coordinateDataConfigItem))
                        {
                            // The item is deep-copied so that adding the suffix leaves the shared
                            // flat config unchanged. For example, title "City" with postfix
                            // "_abcde" becomes "City_abcdeCoordinates".
                            var coordinateDataConfig = coordinateDataConfigItem.DeepCopy();
                            coordinateDataConfig.Properties.Title += postfix + "Coordinates";

                            layerDataConfigs.Add("categories", new DataConfig(GraphDataConfigSchemaType.Nominative, new List<DataConfigItem> { coordinateDataConfig }));

                            if (!string.IsNullOrEmpty(layer.Params.Fields.Labels) && FlatDataConfigs.TryGetValue(layer.Params.Fields.Labels.Replace("flat:", "", StringComparison.Ordinal), out var labelDataConfigItem))
                            {
                                var labelDataConfig = labelDataConfigItem.DeepCopy();
                                labelDataConfig.Properties.Title += postfix + "Labels";

                                layerDataConfigs.Add("labels", new DataConfig(GraphDataConfigSchemaType.Nominative, new List<DataConfigItem> { labelDataConfig }));
                            }
                            // Sizes are used only by Circle layers and go in as an Interval
                            // config, not a Nominative one.
                            if (layer.StructureType == GeoMapVisualizationStructureItemType.Circle
                                && !string.IsNullOrEmpty(layer.Params.Fields.Size) && FlatDataConfigs.TryGetValue(layer.Params.Fields.Size.Replace("flat:", "", StringComparison.Ordinal), out var sizeDataConfigItem))
                            {
                                var sizeDataConfig = sizeDataConfigItem.DeepCopy();
                                sizeDataConfig.Properties.Title += postfix + "Sizes";

                                layerDataConfigs.Add("sizes", new DataConfig(GraphDataConfigSchemaType.Interval, new List<DataConfigItem> { sizeDataConfig }));
                            }

                            // Only coordinates and labels are Nominative, so sizes never become
                            // sort keys.
                            var nominativeDataConfig = layerDataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.Nominative).ToList();

                            // The record is copied with only DataSort replaced. There is one
                            // ascending sort per nominative item, carrying its Id and its suffixed
                            // Title.
                            var newLayerDataConfigAdditional = DataConfigAdditional with
                            {
                                DataSort = nominativeDataConfig
                                .SelectMany(x => x.Data).Select(
                                    x => new DataConfigItem(
                                        ConfigValueType.Sort,
                                        new DataConfigItemProperties
                                        {
                                            Id = x.Properties.Id,
                                            Title = x.Properties.Title,
                                            SortType = ConfigSortType.Asc,
                                            Type = ConfigValueType.Measure,
                                        })).ToList()
                            };

                            var queryBuilderForLayer = await ConstructDashboardItemQueryForLayerAsync(layerDataConfigs, newLayerDataConfigAdditional);
                            var layerQueryResult = await GetDataSourceQueryResultForLayerAsync(queryBuilderForLayer);

                            var geoMapRowData = GetFieldsInRowsForLayer(layer, postfix, layerQueryResult);
                            // Dictionary.Add throws ArgumentException if two layers have the same
                            // key.
                            geoMapGraphResult.Add(layer.Key, geoMapRowData);

                            // A null executed query string is not collected.
                            if (layerQueryResult.ExecutedQueryString is not null)
                            {
                                queryStrings.Add(layerQueryResult.ExecutedQueryString);
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            resultModel.Data = new GeoMapGraphResult(geoMapGraphResult);
            // QueryStrings stays null rather than an empty set when no layer produced a query.
            resultModel.QueryStrings = queryStrings.Any() ? queryStrings : null;

            return resultModel;
        }

        /// <summary>
        /// Removes a leading "geoLayer:" if present, takes the next five characters and puts "_" in
        /// front. For example, "geoLayer:abcdef12" gives "_abcde". A key too short for five
        /// characters after the prefix makes the range throw ArgumentOutOfRangeException.
        /// </summary>
        private static string GetLayerPostfix(GeoMapVisualizationStructureItem layer)
        {
            var start = layer.Key.StartsWith("geoLayer:") ? "geoLayer:".Length : 0;
            return "_" + layer.Key[start..(start + 5)];
        }

        /// <summary>
        /// Returns -1 for a null reference or an unknown flat item. Otherwise it finds the column
        /// whose name is the unsuffixed flat title plus layer postfix plus field type, which
        /// matches the title given to the deep copy in GetResultAsync.
        /// </summary>
        private int GetValueIndex(string flatDataConfigsKey, string layerKey, string fieldType, QueryResult queryResult)
        {
            int coordinatesValueIndex = -1;
            if (flatDataConfigsKey is null)
            {
                return coordinatesValueIndex;
            }
            if (FlatDataConfigs.TryGetValue(flatDataConfigsKey.Replace("flat:", "", StringComparison.Ordinal), out var dataConfigItem))
            {
                coordinatesValueIndex = queryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == dataConfigItem.Properties.Title + layerKey + fieldType);
            }
            return coordinatesValueIndex;
        }

        private GeoMapLayerData GetFieldsInRowsForLayer(GeoMapVisualizationStructureItem layer, string layerPostfix, QueryResult queryResult)
        {
            var dictionaryListForGeoMapGraph = new List<GeoMapRowData>();
            int coordinatesValueIndex = GetValueIndex(layer.Params.Fields.Coordinates, layerPostfix, "Coordinates", queryResult);
            int labelValueIndex = GetValueIndex(layer.Params.Fields.Labels, layerPostfix, "Labels", queryResult);
            // The size index is looked up only for Circle layers; other layers never have a sizes
            // column.
            int sizeValueIndex = layer.StructureType == GeoMapVisualizationStructureItemType.Circle ? GetValueIndex(layer.Params.Fields.Size, layerPostfix, "Sizes", queryResult) : -1;

            foreach (var row in queryResult.QueryData.QueryResult)
            {
                // Each row dictionary is keyed by the layer's raw field references, including any
                // "flat:" prefix, not by column names.
                Dictionary<string, string> dictionaryRow = new Dictionary<string, string>
                {
                    { layer.Params.Fields.Coordinates, row.Value[coordinatesValueIndex] }
                };
                if (labelValueIndex != -1)
                {
                    // TryAdd keeps the coordinate value if the label reference is the same string
                    // as the coordinate reference.
                    dictionaryRow.TryAdd(layer.Params.Fields.Labels, row.Value[labelValueIndex]);
                }

                // A size is added only when the layer has range enabled and the size column was
                // found.
                if (layer.Params.IsEnabledRange)
                {
                    if (sizeValueIndex != -1)
                    {
                        dictionaryRow.Add(layer.Params.Fields.Size, row.Value[sizeValueIndex]);
                    }
                }

                dictionaryListForGeoMapGraph.Add(new GeoMapRowData(dictionaryRow));
            }
            return new GeoMapLayerData(dictionaryListForGeoMapGraph);
        }

        /// <summary>
        /// The DTO pins GraphType to GeoMap and applies QueryLimit. Token, formula-measure and
        /// nesting exceptions are rethrown unchanged, and any other exception is wrapped in
        /// QueryConstructionException with its message and the original as inner exception.
        /// </summary>
        private async Task<QueryBuilder> ConstructDashboardItemQueryForLayerAsync(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional)
        {
            try
            {
                var dashboardQueryDTO = new DashboardQueryDTO
                {
                    ApplicationId = ApplicationId,
                    DataSourceType = DataSource.DataSourceType,
                    DataConfigs = dataConfigs,
                    DataConfigAdditional = dataConfigAdditional,
                    Options = ViewOptions,
                    Limit = QueryLimit,
                    GraphType = GraphType.GeoMap,
                };

                var queryBuilder = await DashboardQueryService.ConstructDashboardItemQueryAsync(dashboardQueryDTO);
                return queryBuilder;
            }
            catch (Exception e) when (e is TokenMissingException or FormulaMeasureException or UnsupportedNestingGardeBexException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new QueryConstructionException(e.Message, e);
            }
        }

        /// <summary>
        /// Token, ClickHouse server, HTTP and dataset-not-loaded exceptions propagate unchanged.
        /// Any other exception becomes QueryHandleException, carrying the query builder's text for
        /// diagnosis.
        /// </summary>
        private async Task<QueryResult> GetDataSourceQueryResultForLayerAsync(QueryBuilder queryBuilder)
        {
            try
            {
                var queryResult = await QueryDataService.GetDataSourceQueryResultAsync(DataSource, queryBuilder, QueryLimit);
                return queryResult;
            }
            catch (Exception e) when (e is TokenMissingException or ClickHouseServerException or HttpRequestException or DataSetIsNotLoadedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new QueryHandleException(e.Message, queryBuilder.ToString(), e);
            }
        }
    }
}
