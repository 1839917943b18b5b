/*
 * Abstract base for the query composers: the constructor copies every value of the input DTO into
 * protected properties, so subclasses read their handlers, services, data configs, view options
 * and cancellation token from here. It also holds three helpers. One returns a copy of the extra
 * data config with sorting, conditional-format source fields and hints cleared. One removes
 * filters whose value count does not match what their filter type expects. One turns the
 * configured sort list into an ORDER BY clause that fits how the subclass built its query: a bare
 * alias, a MainQuery prefix, a single CTE prefix, the SqlMode prefix, or a formula.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;
using static ZaldeTec.DataHandlers.ExpressionBuilder.SqlExpressionBuilder;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.QueryComposers;

public abstract class AbstractQueryComposer
{
    protected QueryComposerDataDTO InputData { get; }
    protected ZaldeTecDatabaseContext DatabaseContext { get; }
    protected IDatabaseQueryHandler DatabaseQueryHandler { get; set; }
    protected IDatabaseFormulaHandler DatabaseFormulaHandler { get; set; }
    protected IDashboardQueryService DashboardQueryService { get; set; }
    protected IFormulaExpressionsService FormulaExpressionsService { get; set; }
    protected IFormulaFieldsService FormulaFieldsService { get; set; }
    protected SqlExpressionBuilder ExpressionBuilder { get; }
    protected int ApplicationId { get; }
    protected Dictionary<string, DataConfig> DataConfigs { get; }
    protected DataConfigAdditional DataConfigAdditional { get; }
    protected DashboardItemViewOptionsViewModel Options { get; }
    protected FilterBySqlCode? FilterBySqlCode { get; set; }
    protected IEnumerable<string> ColumnNames { get; }
    protected GraphType? UsedGraphType { get; }
    protected string? AddToSelectArguments { get; }
    protected bool TotalPart { get; }
    protected string? SubQueriesPostfix { get; }
    protected ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; }
    protected CancellationToken CancellationToken { get; }
    protected IApplicationDataContainer ApplicationDataContainer { get; }

    protected AbstractQueryComposer(QueryComposerDataDTO inputData)
    {
        InputData = inputData;
        DatabaseContext = inputData.DatabaseContext;
        DatabaseQueryHandler = inputData.DatabaseQueryHandler;
        DashboardQueryService = inputData.DashboardQueryService;
        DatabaseFormulaHandler = inputData.DatabaseFormulaHandler;
        FormulaExpressionsService = inputData.FormulaExpressionsService;
        FormulaFieldsService = inputData.FormulaFieldsService;
        // Taken from the query handler, not from the DTO directly, so the input DTO must carry a
        // non-null DatabaseQueryHandler or the constructor throws a NullReferenceException.
        ExpressionBuilder = inputData.DatabaseQueryHandler.ExpressionBuilder;
        ApplicationId = inputData.ApplicationId;
        DataConfigs = inputData.DataConfigs;
        DataConfigAdditional = inputData.DataConfigAdditional;
        Options = inputData.Options;
        FilterBySqlCode = inputData.FilterBySqlCode;
        ColumnNames = inputData.ColumnNames;
        UsedGraphType = inputData.GraphType;
        AddToSelectArguments = inputData.AddToSelectArguments;
        TotalPart = inputData.TotalPart;
        SubQueriesPostfix = inputData.SubQueriesPostfix;
        TraceEventsLogger = inputData.TraceEventsLogger;
        CancellationToken = inputData.CancellationToken;
        ApplicationDataContainer = inputData.ApplicationDataContainer;
    }

    protected DataConfigAdditional GetMainDataConfigAdditional()
    {
        // The with-expression makes a shallow copy of the record and leaves the shared
        // DataConfigAdditional untouched, so other callers still see the sort and hint settings.
        return DataConfigAdditional with { DataSort = null, ConditionalFormatSourceFields = null, ExtraHints = null };
    }

    /// <summary>
    /// Changes each group in place and returns the same list instance. A filter is dropped when its
    /// type takes one argument but it has other than one value, or takes two arguments but has
    /// other than two. Filters with no FilterType are always kept.
    /// </summary>
    protected List<DataFilterGroup> GetValidFilters(List<DataFilterGroup> filterGroups)
    {
        foreach (var dataFilterGroup in filterGroups)
        {
            var badFiltersArgumentsOne = dataFilterGroup.DataFilters
                .Where(item => item.Properties.FilterType != null && item.Properties.FilterType.Value.ArgumentsCount(FilterArguments.One) && item.Properties.Values.Count() != 1);

            var badFiltersArgumentsTwo = dataFilterGroup.DataFilters
                .Where(item => item.Properties.FilterType != null && item.Properties.FilterType.Value.ArgumentsCount(FilterArguments.Two) && item.Properties.Values.Count() != 2);

            // Enumerable.Except yields distinct elements, so repeated equal filters in a group
            // also collapse to one here. Both bad-filter queries are deferred and are evaluated
            // against the old list before the reassignment.
            dataFilterGroup.DataFilters = dataFilterGroup.DataFilters
                .Except(badFiltersArgumentsOne)
                .Except(badFiltersArgumentsTwo)
                .ToList();
        }

        return filterGroups;
    }

    /// <summary>
    /// Both list parameters default to null. The result is an empty string when nothing can be
    /// sorted; otherwise it is " ORDER BY ..." with a leading space, so it can be appended straight
    /// onto a query.
    /// </summary>
    protected async Task<string> GetCteOrderPartAsync(bool selectWithOnlyAlias,
                                                      bool mainQueryExists,
                                                      List<CTEBuilder> cteBuilders = null!,
                                                      string dimensionSubQueryAlias = null!)
    {
        if (DataConfigAdditional.DataSort == null)
            return string.Empty;

        if (DataConfigAdditional.DataSort.Count == 0)
            return string.Empty;

        List<string> listOrderBy = new();

        foreach (var item in DataConfigAdditional.DataSort)
        {
            string orderByItem;
            string titleForSort = item.Properties.Title;

            // Table sort keys get a suffix naming the axis they apply to, e.g. Title "Sales" with
            // ApplyFor rows becomes "Sales__sorting_rows". A field item with a main query replaces
            // the whole title below, which drops the suffix.
            if (UsedGraphType == GraphType.table)
            {
                if (item.Properties.ApplyFor != null)
                {
                    string extension = item.Properties.ApplyFor == RowOrColumnType.rows
                                            ? "__sorting_rows"
                                            : "__sorting_cols";

                    titleForSort += extension;
                }
            }

            // When a main query exists, a field sort is resolved by Id across all data configs and
            // sorted by that item's title. If no data item matches, the sort entry is skipped
            // entirely.
            if (item.Properties.Type == ConfigValueType.field && mainQueryExists)
            {
                var dataItem = DataConfigs.Values
                        .SelectMany(x => x.Data)
                        .FirstOrDefault(x => x.Properties.Id == item.Properties.Id);

                if (dataItem == null)
                    continue;

                titleForSort = dataItem.Properties.Title;
            }

            // A missing SortType falls back to the enum default. This quoted-title form is only
            // used for the alias-only case and the field cases below.
            orderByItem = DatabaseQueryHandler.QuoteIdentifier(titleForSort) + " " + DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());

            // The outer query can refer to columns by alias alone, so no table prefix is needed.
            if (selectWithOnlyAlias)
            {
                listOrderBy.Add(orderByItem);
                continue;
            }

            if (item.Properties.Type == ConfigValueType.field)
            {
                if (mainQueryExists)
                {
                    listOrderBy.Add(DatabaseQueryHandler.QuoteIdentifier("MainQuery")
                                    + "." + orderByItem);
                    continue;
                }

                // A field is prefixed with the CTE alias only when exactly one CTE exists. With
                // none, several, or a null list, the field sort is silently dropped, because the
                // next line just continues.
                if (cteBuilders != null && cteBuilders.Count == 1)
                {
                    string cteAlias = cteBuilders.First().CteAlias;

                    listOrderBy.Add(DatabaseQueryHandler.QuoteIdentifier(cteAlias)
                                    + "." + orderByItem);
                    continue;
                }

                continue;
            }

            // SQL-mode items use the raw Title rather than titleForSort, so any table suffix added
            // above is not applied here.
            if (item.Properties.IsSqlMode == true)
            {
                orderByItem = DatabaseQueryHandler.QuoteIdentifier("SqlMode")
                                + "." + DatabaseQueryHandler.QuoteIdentifier(item.Properties.Title);
                orderByItem = orderByItem + " " + DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());
                listOrderBy.Add(orderByItem);
                continue;
            }

            // A formula is rendered to SQL against the CTEs and dimension sub-query alias. If it
            // yields an empty string, the item adds nothing; any other item type is also left out
            // of the clause.
            if (item.Properties.Type == ConfigValueType.formula)
            {
                string formulaSql = await DatabaseFormulaHandler.ConvertExpressionPropertiesToSqlAsync(item.Properties.FormulaExpressionPropertiesList, item, DataConfigs, false, cteBuilders, dimensionSubQueryAlias, CancellationToken);

                if (!string.IsNullOrEmpty(formulaSql))
                {
                    formulaSql = formulaSql + " " + DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault());
                    listOrderBy.Add(formulaSql);
                    continue;
                }
            }
        }

        return listOrderBy.Count > 0 ? " ORDER BY " + string.Join(", ", listOrderBy) : string.Empty;
    }
}
