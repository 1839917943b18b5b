/*
 * Turns a URL filter expression into dashboard filter items for one application. GetAppliedFilters
 * parses the input, collects the dataset names it references, loads those datasets with their
 * fields in one query, then builds a DataConfigItem for each condition, each wrapped in its own
 * inner list. Conditions whose dataset or field is not found are dropped silently. Unparseable
 * input, or input naming no datasets, yields an empty list.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UrlFilters.Enums;
using ZaldeTec.UrlFilters.Exceptions;
using ZaldeTec.UrlFilters.Models;

namespace ZaldeTec.Services;

public class UrlFiltersService : IUrlFilterService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public UrlFiltersService(ZaldeTecDatabaseContext dbContext, ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = dbContext;
        _traceLogger = traceLogger;
    }

    public async Task<List<List<DataConfigItem>>> GetAppliedFilters(int appId, string input)
    {
        // The trace scope is disposed when the method returns, so it covers parsing, loading and
        // item building.
        using var traceScope = _traceLogger.DeriveTraceEventsLogScope(nameof(UrlFiltersService) + "." + nameof(GetAppliedFilters));

        FilterNode node;
        if (!FilterNode.TryParse(input, out node))
            return new List<List<DataConfigItem>>();

        var names = ExtractDataSetNames(node);
        if (!names.Any())
            return new List<List<DataConfigItem>>();

        // Keyed by dataset name; if two datasets linked to the application share a name,
        // ToDictionaryAsync throws on the duplicate key.
        var dataSets = await LoadDataSetsAsync(appId, names);

        return node switch
        {
            AndNode andNode       => ProcessAndNode(andNode, dataSets),
            OperationNode opNode   => ProcessSingleNodeAsList(opNode, dataSets),
            _                      => new List<List<DataConfigItem>>()
        };
    }

    /// <summary>
    /// Distinct keeps each name once in the list passed to the database query.
    /// </summary>
    private List<string> ExtractDataSetNames(FilterNode node)
        => node switch
        {
            OperationNode op => new() { op.DataSetName },
            AndNode andNode  => andNode.Conditions.Select(x => x.DataSetName).Distinct().ToList(),
            _                => new()
        };

    private Task<Dictionary<string, Database.Entities.DataSet>> LoadDataSetsAsync(int appId, List<string> dataSetNames)
        => _db.ApplicationDataSets
              .AsNoTracking()
              .Include(x => x.DataSet)
                  .ThenInclude(x => x.Fields)
              .Where(x => x.ApplicationId == appId)
              .Where(ds => dataSetNames.Contains(ds.DataSet.Name))
              .ToDictionaryAsync(
                  ds => ds.DataSet.Name,
                  ds => ds.DataSet);

    private List<List<DataConfigItem>> ProcessAndNode(
        AndNode andNode,
        Dictionary<string, Database.Entities.DataSet> dataSets)
    {
        var result = new List<List<DataConfigItem>>();

        // The index decides the join. For three conditions the joins are null, AND, AND. If the
        // first condition is dropped, the second still carries AND.
        foreach (var (condition, index) in andNode.Conditions.Select((c, i) => (c, i)))
        {
            var item = CreateConfigItem(condition, dataSets, index > 0 ? JoinType.AND : null);
            if (item != null)
                result.Add(new() { item });
        }

        return result;
    }

    private List<List<DataConfigItem>> ProcessSingleNodeAsList(
        OperationNode node,
        Dictionary<string, Database.Entities.DataSet> dataSets)
    {
        var item = CreateConfigItem(node, dataSets);
        return item == null
            ? new List<List<DataConfigItem>>()
            : new List<List<DataConfigItem>> { new() { item } };
    }

    private DataConfigItem? CreateConfigItem(
        OperationNode node,
        Dictionary<string, Database.Entities.DataSet> dataSets,
        JoinType? joinType = null)
    {
        // A condition naming a dataset not linked to this application yields null, which callers
        // skip.
        if (!dataSets.TryGetValue(node.DataSetName, out var dataSet))
            return null;

        // Fields may be null. The field is matched on ColumnAlias by exact string comparison,
        // taking the first match.
        var field = dataSet.Fields?.FirstOrDefault(f => f.ColumnAlias == node.Field);
        if (field == null)
            return null;

        return new DataConfigItem(
            ConfigValueType.filter,
            new DataConfigItemProperties
            {
                Id = field.Id,
                Title = node.Field,
                Values = node.Values.ToList(),
                DataType = field.DataType,
                FilterType = MapFilter(node.FilterType),
                Enabled = true,
                Join = joinType
            });
    }

    private FilterType MapFilter(UrlFilterType urlFilterType)
    {
        // Equal maps to the like filter type.
        if(urlFilterType == UrlFilterType.Equal)
        {
            return FilterType.like;
        }

        // Only Equal is mapped. Any other filter type throws here, and GetAppliedFilters does not
        // catch it, so the caller gets an exception rather than an empty list.
        throw new InvalidFilterOperationException();
    }
}
