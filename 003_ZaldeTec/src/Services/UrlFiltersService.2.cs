/*
 * Turns a URL filter string into dashboard filter items for one application. The string is parsed
 * into a FilterNode tree, and the dataset names it mentions are gathered. Those datasets are
 * loaded with their fields in a single database query. Each operation condition then becomes a
 * DataConfigItem in its own one-item list. Conditions whose dataset or field cannot be found are
 * dropped, while an unsupported filter type throws.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UrlFilters.Enums;
using ZaldeTec.UrlFilters.Exceptions;
using ZaldeTec.UrlFilters.Models;

namespace ZaldeTec.Services;

public class UrlFiltersService : IUrlFilterService
{
    private readonly ZaldeTecDatabaseContext _db;

    public UrlFiltersService(ZaldeTecDatabaseContext dbContext)
    {
        _db = dbContext;
    }

    #region Public methods

    /// <summary>
    /// Returns an empty list when the input does not parse, names no datasets, or is neither an
    /// AndNode nor an OperationNode.
    /// </summary>
    public async Task<List<List<DataConfigItem>>> GetAppliedFilters(
        int appId,
        string input)
    {
        if (!FilterNode.TryParse(input, out var filterNode) || filterNode == null)
            return [];

        var dataSetNames = ExtractDataSetNames(filterNode);
        if (!dataSetNames.Any())
            return [];

        var dataSetMap = await LoadDataSetsAsync(appId, dataSetNames);

        return filterNode switch
        {
            AndNode andNode => ProcessAndNode(andNode, dataSetMap),
            OperationNode opNode => ProcessSingleNodeAsList(opNode, dataSetMap),
            _ => new List<List<DataConfigItem>>()
        };
    }

    #endregion

    #region Extract/Load
    /// <summary>
    /// Distinct keeps repeated dataset names across AND conditions out of the query list; a single
    /// operation yields exactly one name.
    /// </summary>
    private List<string> ExtractDataSetNames(FilterNode node) =>
        node switch
        {
            OperationNode op => new List<string> { op.DataSetName },
            AndNode andNode => andNode.Conditions
                .Select(x => x.DataSetName)
                .Distinct()
                .ToList(),
            _ => new List<string>()
        };

    /// <summary>
    /// Only datasets linked to appId are returned, so a name used in the URL but not attached to
    /// this application is simply absent from the map. Fields are included because CreateConfigItem
    /// looks them up by alias.
    /// </summary>
    private Task<Dictionary<string, DataSet>> LoadDataSetsAsync(
        int appId,
        List<string> dataSetNames)
    {
        return _db.ApplicationDataSets
            .AsNoTracking()
            .Include(x => x.DataSet)
            .ThenInclude(x => x.Fields)
            .Where(x => x.ApplicationId == appId)
            .Where(ds => dataSetNames.Contains(ds.DataSet.Name))
            .ToDictionaryAsync(
                ds => ds.DataSet.Name,
                ds => ds.DataSet);
    }
    #endregion

    #region Build result
    private List<List<DataConfigItem>> ProcessAndNode(
        AndNode andNode,
        Dictionary<string, DataSet> dataSets)
    {
        var configGroups = new List<List<DataConfigItem>>();

        foreach (var (condition, index) in andNode
                     .Conditions
                     .Select((c, i) => (c, i)))
        {
            // Join is derived from the position in Conditions; for three conditions the joins are
            // null, AND, AND. If the first condition is dropped, the first kept item still carries
            // AND.
            var joinType = index > 0
                ? JoinType.AND
                : (JoinType?)null;

            var configItem = CreateConfigItem(condition, dataSets, joinType);
            if (configItem != null)
                configGroups.Add([configItem]);
        }

        return configGroups;
    }

    private List<List<DataConfigItem>> ProcessSingleNodeAsList(
        OperationNode node,
        Dictionary<string, DataSet> dataSets)
    {
        var configItem = CreateConfigItem(node, dataSets, null);

        if (configItem == null)
            return new List<List<DataConfigItem>>();

        return new List<List<DataConfigItem>>
        {
            new List<DataConfigItem> { configItem }
        };
    }

    private DataConfigItem? CreateConfigItem(
        OperationNode node,
        Dictionary<string, DataSet> dataSets,
        JoinType? joinType = null)
    {
        // Returns null for unknown datasets, which callers skip silently.
        if (!dataSets.TryGetValue(node.DataSetName, out var dataSet))
            return null;

        // The URL field name is matched against ColumnAlias, not the field's Id; a null Fields
        // collection also yields null.
        var dataSetField = dataSet.Fields?
            .FirstOrDefault(f => f.ColumnAlias == node.Field);

        if (dataSetField == null)
            return null;

        return new DataConfigItem(
            valueType: ConfigValueType.Filter,
            properties: new DataConfigItemProperties
            {
                Id = dataSetField.Id,
                Title = node.Field,
                Values = node.Values.ToList(),
                DataType = dataSetField.DataType,
                FilterType = MapFilter(node.FilterType),
                Enabled = true,
                Join = joinType
            });
    }

    /// <summary>
    /// Only Equal maps; any other type throws InvalidFilterOperationException out of
    /// GetAppliedFilters. This happens only for conditions whose dataset and field did resolve.
    /// </summary>
    private FilterType MapFilter(
        UrlFilterType urlFilterType)
    {
        return urlFilterType switch
        {
            UrlFilterType.Equal =>
                FilterType.Equal,

            _ => throw new InvalidFilterOperationException()
        };
    }

    #endregion
}
