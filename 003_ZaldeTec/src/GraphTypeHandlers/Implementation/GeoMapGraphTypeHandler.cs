/*
 * Builds geo map data by running a separate data-source query for each Line or Point layer instead
 * of using one shared query result. GetResultAsync first rebinds field entries of FlatDataConfigs
 * to the matching items in DataConfigs. For each layer it then copies the referenced coordinate,
 * label and size fields under layer-specific titles, builds and runs a query for them, and maps
 * every returned row back to the layer's own field references. Per-layer rows are keyed by layer
 * key, and the distinct executed query strings are collected alongside.
 */
using ZaldeTec.DTOs.DashboardQueryDTOs;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.DashboardItem.Geo.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.GraphTypeHandlers.Implementation;

public sealed class GeoMapGraphTypeHandler : AbstractGraphTypeHandler
{
    public override GraphType GraphType => GraphType.geomap;
    public GeoMapGraphTypeHandler() : base() { }
    public GeoMapGraphTypeHandler(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, QueryResult queryResult, Dictionary<string, DataConfigItem> flatDataConfigs, string queryString) : base(dataConfigs, dataConfigAdditional, queryResult, flatDataConfigs, queryString) { }
    public override IBaseGraphData GetEmptyGraphData()
    {
        return new GeoMapGraphResult(new Dictionary<string, List<Dictionary<string, string>>>());
    }
    public override async Task<BaseGraphResult> GetResultAsync()
    {
        BaseGraphResult result = new();
        // Each field entry in the flat map is replaced by the item it refers to in DataConfigs.
        // When the flat item's Id is 0 the match is by Title, otherwise by Id. Entries with no
        // match keep their value, and non-field entries are left untouched.
        foreach (var flatItem in FlatDataConfigs.Where(x => x.Value?.Type == ConfigValueType.field))
        {
            DataConfigItem configItem = DataConfigs.SelectMany(x => x.Value.Data)
                                                   .FirstOrDefault(x => x.Type == ConfigValueType.field && ((flatItem.Value?.Properties?.Id == 0 && x.Properties.Title == flatItem.Value?.Properties?.Title) || (flatItem.Value?.Properties?.Id != 0 && x.Properties.Id == flatItem.Value?.Properties?.Id)));
            if (configItem is not null)
            {
                FlatDataConfigs[flatItem.Key] = configItem;
            }
        }

        // Without geo layers the result carries neither Data nor QueryStrings.
        if (DataConfigAdditional?.GeoLayers is null)
        {
            return result;
        }

        Dictionary<string, List<Dictionary<string, string>>> geoMapGraphResult = new();
        // A set, so a query string executed for several layers is reported once.
        ICollection<string> queryStrings = new HashSet<string>();
        foreach (GeoMapVisualizationStructureItem layer in DataConfigAdditional.GeoLayers)
        {
            // Only Line and Point layers produce data; other structure types are skipped and get
            // no entry in the result.
            if (layer.StructureType is GeoMapVisualizationStructureItemType.Line ||
                layer.StructureType is GeoMapVisualizationStructureItemType.Point)
            {
                if (layer.Params?.Fields is not null)
                {
                    string layerPostfix = GetLayerPostfix(layer);
                    // Field references may carry a "flat:" prefix, which is removed before the
                    // lookup. A layer whose coordinates field is unset or unresolved is skipped
                    // entirely, even if labels or sizes are set.
                    if (!string.IsNullOrEmpty(layer.Params.Fields.Coordinates) && FlatDataConfigs.TryGetValue(layer.Params.Fields.Coordinates.Replace("flat:", "", StringComparison.Ordinal), out DataConfigItem coordinatesDataConfigItem))
                    {
                        // The deep copy keeps the shared flat config untouched while its title is
                        // suffixed. For example, a field titled "City" on layer "geoLayer:ab12cd"
                        // becomes "City_ab12cCoordinates", which is the column name GetValueIndex
                        // later looks up.
                        DataConfigItem coordinatesDataConfigItemCopy = coordinatesDataConfigItem.DeepCopy();
                        coordinatesDataConfigItemCopy.Properties.Title += layerPostfix + "Coordinates";
                        Dictionary<string, DataConfig> layerDataConfigs = new()
                        {
                            { "categories", new(GraphDataConfigSchemaType.dimensions, new() { coordinatesDataConfigItemCopy })},
                        };


                        if (!string.IsNullOrEmpty(layer.Params.Fields.Labels) && FlatDataConfigs.TryGetValue(layer.Params.Fields.Labels.Replace("flat:", "", StringComparison.Ordinal), out DataConfigItem labelsDataConfigItem))
                        {
                            DataConfigItem labelDataConfigItemCopy = labelsDataConfigItem.DeepCopy();
                            labelDataConfigItemCopy.Properties.Title += layerPostfix + "Labels";
                            layerDataConfigs.Add("labels", new(GraphDataConfigSchemaType.dimensions, new() { labelDataConfigItemCopy }));
                        }

                        // Sizes apply only to Point layers and are requested as a measure, unlike
                        // the dimension fields.
                        if (layer.StructureType == GeoMapVisualizationStructureItemType.Point)
                        {
                            if (!string.IsNullOrEmpty(layer.Params.Fields.Size) && FlatDataConfigs.TryGetValue(layer.Params.Fields.Size.Replace("flat:", "", StringComparison.Ordinal), out DataConfigItem sizesDataConfigItem))
                            {
                                DataConfigItem sizesDataConfigItemCopy = sizesDataConfigItem.DeepCopy();
                                sizesDataConfigItemCopy.Properties.Title += layerPostfix + "Sizes";
                                layerDataConfigs.Add("sizes", new(GraphDataConfigSchemaType.measures, new() { sizesDataConfigItemCopy }));
                            }
                        }

                        // Only the dimension configs (coordinates and labels) feed the sort, so
                        // rows come back ascending by those fields; the sizes measure is not
                        // sorted on.
                        List<DataConfig> layerDataConfigsList = layerDataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.dimensions).ToList();
                        // The with expression copies the shared additional config with only
                        // DataSort replaced, so the original stays unchanged for the following
                        // layers.
                        DataConfigAdditional layerDataConfigAdditional = DataConfigAdditional with
                        {
                            DataSort = layerDataConfigsList.SelectMany(x => x.Data).Select(x => new DataConfigItem(ConfigValueType.sort, new DataConfigItemProperties()
                            {
                                Id = x.Properties.Id,
                                Title = x.Properties.Title,
                                SortType = ConfigSortType.Asc,
                                Type = default(ConfigValueType)
                            })).ToList()
                        };

                        QueryBuilder queryBuilder = await ConstructDashboardItemQueryForLayerAsync(layerDataConfigs, layerDataConfigAdditional);

                        QueryResult dataSourceQueryResult = await GetDataSourceQueryResultForLayerAsync(queryBuilder);

                        List<Dictionary<string, string>> fieldsInRows = GetFieldsInRowsForLayer(layer, layerPostfix, dataSourceQueryResult);

                        // Dictionary.Add throws if two processed layers share a key.
                        geoMapGraphResult.Add(layer.Key, fieldsInRows);
                        if (dataSourceQueryResult.ExecutedQueryString is not null)
                        {
                            queryStrings.Add(dataSourceQueryResult.ExecutedQueryString);
                        }
                    }
                }
            }
        }

        result.Data = new GeoMapGraphResult(geoMapGraphResult);
        // QueryStrings is null rather than empty when no layer reported an executed query string.
        result.QueryStrings = queryStrings.Any() ? queryStrings : null;

        return result;
    }
    /// <summary>
    /// Strips an optional "geoLayer:" prefix and keeps the next five characters; "geoLayer:ab12cd"
    /// gives "_ab12c". A key whose remainder is shorter than five characters makes the range throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string GetLayerPostfix(GeoMapVisualizationStructureItem layer)
    {
        return "_" + layer.Key[(layer.Key.StartsWith("geoLayer:") ? "geoLayer:".Length : 0)..^0][..5];
    }
    /// <summary>
    /// Returns the result column index for a field reference, or -1 when the reference is null, is
    /// not in FlatDataConfigs, or matches no column. The column name is the flat item's unsuffixed
    /// title plus the layer postfix and field type, which matches the title given to the deep copy
    /// in GetResultAsync.
    /// </summary>
    private int GetValueIndex(string flatDataConfigsKey, string layerKey, string fieldType, QueryResult queryResult)
    {
        int valueIndex = -1;
        if (flatDataConfigsKey is null)
        {
            return valueIndex;
        }

        if (FlatDataConfigs.TryGetValue(flatDataConfigsKey.Replace("flat:", "", StringComparison.Ordinal), out DataConfigItem fieldDataConfigItem))
        {
            valueIndex = queryResult.QueryData.FieldData.FindIndex(x => x.ColumnName == fieldDataConfigItem.Properties.Title + layerKey + fieldType);
        }

        return valueIndex;
    }
    private List<Dictionary<string, string>> GetFieldsInRowsForLayer(GeoMapVisualizationStructureItem layer, string layerPostfix, QueryResult queryResult)
    {
        List<Dictionary<string, string>> geoMapGraphResult = new();

        // Coordinates are written into every row unconditionally, so the coordinates column has to
        // be present in the query result.
        int coordinatesValueIndex = GetValueIndex(layer.Params.Fields.Coordinates, layerPostfix, "Coordinates", queryResult);
        int labelsValueIndex = GetValueIndex(layer.Params.Fields.Labels, layerPostfix, "Labels", queryResult);
        int sizesValueIndex = layer.StructureType == GeoMapVisualizationStructureItemType.Point
                                ? GetValueIndex(layer.Params.Fields.Size, layerPostfix, "Sizes", queryResult)
                                : -1;
        // Each row dictionary is keyed by the layer's raw field references, "flat:" prefix
        // included, not by column names.
        foreach (KeyValuePair<int, string[]> dataRow in queryResult.QueryData.QueryResult)
        {
            Dictionary<string, string> rowDictionary = new()
            {
                { layer.Params.Fields.Coordinates, dataRow.Value[coordinatesValueIndex] }
            };

            if (labelsValueIndex != -1)
            {
                // TryAdd keeps the coordinates value if labels refer to the same field reference,
                // whereas the Add for sizes throws on such a duplicate.
                rowDictionary.TryAdd(layer.Params.Fields.Labels, dataRow.Value[labelsValueIndex]);
            }

            if (sizesValueIndex != -1)
            {
                rowDictionary.Add(layer.Params.Fields.Size, dataRow.Value[sizesValueIndex]);
            }

            geoMapGraphResult.Add(rowDictionary);
        }

        return geoMapGraphResult;
    }
    /// <summary>
    /// Builds the query for one layer from the handler's application, data source, view options and
    /// limit, using the layer's own configs in place of the handler's. The listed exception types
    /// pass through unchanged; any other failure is wrapped in QueryConstructionException, keeping
    /// the original message and inner exception.
    /// </summary>
    private async Task<QueryBuilder> ConstructDashboardItemQueryForLayerAsync(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional)
    {
        try
        {
            return await DashboardQueryService.ConstructDashboardItemQueryAsync(new DashboardQueryDTO
            {
                ApplicationId = ApplicationId,
                DataSourceType = DataSource.DataSourceType,
                DataConfigs = dataConfigs,
                DataConfigAdditional = dataConfigAdditional,
                Options = ViewOptions,
                Limit = QueryLimit,
                GraphType = GraphType.geomap
            });
        }
        catch (Exception exc) when (
               exc is TokenMissingException
            || exc is FormulaMeasureException
            || exc is UnsupportedNestingGardeBexException
        )
        {
            throw;
        }
        catch (Exception exc)
        {
            throw new QueryConstructionException(exc.Message, exc);
        }
    }
    /// <summary>
    /// Runs the layer query against the handler's data source with the same limit. Missing tokens,
    /// ClickHouse server errors, HTTP failures and unloaded data sets propagate as they are.
    /// Anything else becomes a QueryHandleException carrying the query builder's text.
    /// </summary>
    private async Task<QueryResult> GetDataSourceQueryResultForLayerAsync(QueryBuilder queryBuilder)
    {
        try
        {
            return await QueryDataService.GetDataSourceQueryResultAsync(DataSource, queryBuilder, QueryLimit);
        }
        catch (Exception exc) when (
                   exc is TokenMissingException
                || exc is ClickHouse.Client.ClickHouseServerException
                || exc is System.Net.Http.HttpRequestException
                || exc is ZaldeTec.Exceptions.Concrete.DataSet.DataSetIsNotLoadedException
        )
        {
            throw;
        }
        catch (Exception exc)
        {
            throw new QueryHandleException(exc.Message, queryBuilder.ToString(), exc);
        }
    }
}
