/*
 * Base class for query composers: the constructor copies every input from one QueryComposerDataDTO
 * into read-only properties, so subclasses and these helpers read the same database context,
 * handler, configs, options and cancellation token. The helpers work on that shared state. One
 * makes a copy of the additional settings without sorting, conditional formatting and hints. One
 * drops filters whose value count does not match their filter type. One turns
 * DataConfigAdditional.DataSort into an ORDER BY clause, qualifying each column according to
 * whether a main query, a single CTE or SQL mode supplies it.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Applications.Routines;
using ZaldeTec.Core.SerializationTypes.CheckParameters;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Static;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.DbInfos.Queries;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Services.PreAggregations;
using ZaldeTec.Infrastructure.Services.Security;
using ZaldeTec.Infrastructure.Services.WebsiteDirectSettings;
using ZaldeTec.Infrastructure.Static;
using ZaldeTec.Models;
using ZaldeTec.Models.Dashboard;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Calendar;
using ZaldeTec.SerializationTypes.ChatAI;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Filters;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.SerializationTypes.SqlMode;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Net.Http.Headers;

namespace ZaldeTec.QueryComposers
{
    /// <summary>
    /// Holds the shared inputs for building a query and the helpers that derive filters, a trimmed
    /// settings copy and the sort clause from them.
    /// </summary>
    public abstract class AbstractQueryComposer
    {
        #region Props

        protected QueryComposerDataDTO InputData { get; }
        protected ZaldeTecDatabaseContext DatabaseContext { get; }
        protected AbstractDatabaseHandler DatabaseHandler { get; }
        /// <summary>
        /// Taken from DatabaseHandler in the constructor, so it is the same builder that
        /// GetCteOrderPartAsync reaches through DatabaseHandler.ExpressionBuilder.
        /// </summary>
        protected SqlExpressionBuilder ExpressionBuilder { get; }
        protected int ApplicationId { get; }
        protected Dictionary<string, DataConfig> DataConfigs { get; }
        protected DataConfigAdditional DataConfigAdditional { get; }
        protected DashboardItemViewOptionsViewModel Options { get; }
        /// <summary>
        /// The only settable input, so a subclass can replace the SQL-code filter after
        /// construction.
        /// </summary>
        protected FilterBySqlCode? FilterBySqlCode { get; set; }
        protected IEnumerable<string> ColumnNames { get; }
        protected GraphType? UsedGraphType { get; }
        protected string AddToSelectArguments { get; }
        protected bool TotalPart { get; }
        protected string SubQueriesPostfix { get; }
        protected ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; }
        protected CancellationToken CancellationToken { get; }
        protected IApplicationDataContainer ApplicationDataContainer { get; }

        #endregion

        #region Constructor
        /// <summary>
        /// Reads inputData.DatabaseHandler.ExpressionBuilder, so inputData and its DatabaseHandler
        /// must be non-null when the composer is created.
        /// </summary>
        protected AbstractQueryComposer(QueryComposerDataDTO inputData)
        {
            this.InputData = inputData;
            DatabaseContext = inputData.DatabaseContext;
            DatabaseHandler = inputData.DatabaseHandler;
            ExpressionBuilder = inputData.DatabaseHandler.ExpressionBuilder;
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
        #endregion

        #region Functions
        /// <summary> Метод копирует настройки доп. функциональности для основного запроса.
        /// Их дубликаты нужны для подзапросов с несколькими аргументами
        /// (формулы с несколькими аргументами работают только для графиков без авторесейзинга). </summary>
        protected DataConfigAdditional GetMainDataConfigAdditional()
        {
            // The with expression returns a new copy and leaves the shared DataConfigAdditional
            // unchanged; only sorting, conditional-format source fields and extra hints are
            // cleared, and every other setting is carried over.
            return DataConfigAdditional with
            {
                DataSort = null,
                ConditionalFormatSourceFields = null,
                ExtraHints = null
            };
        }

        /// <summary> Метод проверяет все фильтры, с аргументом "один аргумент" - что бы в них был только одно значениие, и двумя - что бы было только два. </summary>
        protected List<DataFilterGroup> GetValidFilters(List<DataFilterGroup> filterGroups)
        {
            // The groups are changed in place and the same list is returned, so the caller's
            // filterGroups object also loses the invalid filters.
            foreach (DataFilterGroup group in filterGroups)
            {
                IEnumerable<DataConfigItem> itemsWithOneArgument = group.DataFilters.Where(item =>
                {
                    // A filter with no FilterType never matches here and is always kept. Example:
                    // a one-argument filter with Values ["a","b"] has Count 2, which is not 1, so
                    // it is selected for removal.
                    if (item.Properties.FilterType != null && item.Properties.FilterType.Value.ArgumentsCount(FilterArguments.One))
                    {
                        return item.Properties.Values.Count != 1;
                    }

                    return false;
                });

                // Same check for two-argument types: a filter with exactly two values is kept, and
                // one with one or three values is removed.
                IEnumerable<DataConfigItem> itemsWithTwoArgument = group.DataFilters.Where(item =>
                {
                    if (item.Properties.FilterType != null && item.Properties.FilterType.Value.ArgumentsCount(FilterArguments.Two))
                    {
                        return item.Properties.Values.Count != 2;
                    }

                    return false;
                });

                // Except works as a set operation using DataConfigItem equality, so besides
                // removing the invalid items it also collapses duplicate entries into one. ToList
                // fixes the result before the lazy Where queries would see the new list.
                group.DataFilters = group.DataFilters.Except(itemsWithOneArgument).Except(itemsWithTwoArgument).ToList();
            }

            return filterGroups;
        }

        /// <summary>
        /// Returns an empty string when no sorting is configured; otherwise returns " ORDER BY ..."
        /// with a leading space, ready to append to a query.
        /// </summary>
        protected async Task<string> GetCteOrderPartAsync(bool selectWithOnlyAlias, bool mainQueryExists, List<CTEBuilder>? cteBuilders = null, string? dimensionSubQueryAlias = null)
        {
            if (DataConfigAdditional.DataSort is null)
                return String.Empty;

            if (DataConfigAdditional.DataSort.Count == 0)
                return String.Empty;

            List<string> listOrderBy = [];

            foreach (DataConfigItem item in DataConfigAdditional.DataSort)
            {
                string title = item.Properties.Title;

                // Pivot-table sort columns are selected under suffixed aliases. Example: title
                // "Sales" with ApplyFor = Columns becomes "Sales__sorting_rows", and with any
                // other ApplyFor value it becomes "Sales__sorting_cols". Without ApplyFor the
                // title is left as it is.
                if (UsedGraphType == GraphType.pivot_table)
                {
                    if (item.Properties.ApplyFor != null)
                    {
                        string suffix = item.Properties.ApplyFor == RowOrColumnType.Columns ? "__sorting_rows" : "__sorting_cols";

                        title += suffix;
                    }
                }

                // When a main query exists, a dimension is looked up by Id across the Data of
                // every DataConfig, and that config's title replaces the suffixed one. A dimension
                // with no match is skipped and adds no sort entry.
                if (item.Properties.Type == ConfigValueType.Dimensions && mainQueryExists)
                {
                    DataConfigItem? itemModel = DataConfigs.Values.SelectMany(x => x.Data).FirstOrDefault(x => x.Properties.Id == item.Properties.Id);

                    if (itemModel is null)
                        continue;

                    title = itemModel.Properties.Title;
                }

                string alias = DatabaseHandler.QuoteIdentifier(title);

                // A missing SortType is passed as 0 to the builder, which chooses the direction
                // keyword.
                string sql = alias + " " + DatabaseHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType ?? 0);

                // With selectWithOnlyAlias, every resolved item, of any type, is ordered by its
                // bare quoted alias. The branches below run only when the column must be qualified
                // or computed.
                if (selectWithOnlyAlias)
                {
                    listOrderBy.Add(sql);
                }
                else if (item.Properties.Type == ConfigValueType.Dimensions)
                {
                    // A dimension is qualified by the MainQuery alias when that query exists.
                    // Otherwise it is qualified only when exactly one CTE builder is given. With
                    // no CTEs, or with two or more, the dimension adds nothing.
                    if (mainQueryExists)
                        listOrderBy.Add(DatabaseHandler.QuoteIdentifier("MainQuery") + "." + sql);
                    else if (cteBuilders != null)
                    {
                        if (cteBuilders.Count == 1)
                        {
                            string cteNameNoAlias = cteBuilders.First().CteAlias;

                            listOrderBy.Add(DatabaseHandler.QuoteIdentifier(cteNameNoAlias) + "." + sql);
                        }
                    }
                }
                else if (item.Properties.IsSqlMode == true)
                {
                    // SQL-mode items use the plain Title, without the pivot suffix, qualified by
                    // the SqlMode alias.
                    string alias2 = DatabaseHandler.QuoteIdentifier("SqlMode") + "." + DatabaseHandler.QuoteIdentifier(item.Properties.Title);

                    string sql2 = alias2 + " " + DatabaseHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType ?? 0);

                    listOrderBy.Add(sql2);
                }
                else if (item.Properties.Type == ConfigValueType.Measures)
                {
                    // A measure is ordered by its formula expression, converted to SQL against all
                    // DataConfigs and the given CTEs. An empty result drops the item instead of
                    // producing a bare direction keyword.
                    string formulaExpressionSql = await DatabaseHandler.ConvertExpressionPropertiesToSqlAsync(
                            item.Properties.FormulaExpressionPropertiesList, item, this.DataConfigs, false,
                            cteBuilders: cteBuilders, dimensionSubQueryAlias: dimensionSubQueryAlias, ct: this.CancellationToken);

                    if (!String.IsNullOrEmpty(formulaExpressionSql))
                    {
                        formulaExpressionSql = formulaExpressionSql + " " + DatabaseHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType ?? 0);

                        listOrderBy.Add(formulaExpressionSql);
                    }
                }
            }

            // Items of any other type that reach none of the branches add nothing. If every item
            // was skipped, the result is an empty string rather than a dangling ORDER BY.
            return listOrderBy.Count > 0 ? " ORDER BY " + String.Join(", ", listOrderBy) : String.Empty;
        }
        #endregion
    }
}
