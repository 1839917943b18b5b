/*
 * Builds one SQL query for a series chart out of several CTEs: formula subqueries, a categories
 * query named "MainQuery" that carries paging and optional sorting, and a query over all
 * dimensions for the series rows. ComposeCteQueryAsync builds the subqueries first and passes them
 * to the categories and series query builders. It then collects select expressions keyed by title
 * and asks GetCteFromPart and GetCteOrderPart for the join and ordering text. Paging is applied
 * only to MainQuery, so a page holds a fixed set of categories plus every series row joined to
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ZaldeTec.CloneExtensions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DTOs.QueryComposersDTOs;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.Core.QueryLogs;

namespace ZaldeTec.QueryComposers.Implementation;

/// <summary>
/// Reads the inherited DataConfigs by the keys "categories" and "series", so a missing key throws
/// KeyNotFoundException.
/// </summary>
public class SeriesQueryComposer : AbstractFormulasQueryComposer
{
   /// <summary>
   /// Passed as the alias prefix for the formula subquery CTEs built in ComposeCteQueryAsync.
   /// </summary>
   private const string SUBQUERIES_ALIAS_PREFIX = "SeriesQueryComposerSubQuery";
   /// <summary>
   /// CTE name of the all-dimensions series query; it is replaced by an existing subquery alias
   /// when that subquery is found to be the same query.
   /// </summary>
   private const string SERIES_MAIN_QUERY_ALIAS = "SeriesMainQuery";
   /// <summary>
   /// Names the sorting CTE in GetCategoriesMainQueryAsync and is also passed as the subquery
   /// postfix of the StandardQueryComposer that builds it.
   /// </summary>
   private const string SORTING_QUERY_ALIAS = "CategoriesSortingQuery";
   
   public SeriesQueryComposer(QueryComposerDataDTO inputData) : base(inputData) { }

   /// <summary>
   /// Returns the outer query. CTEs are added in a fixed order: MainQuery, then the series query if
   /// it was not deduplicated, then every formula subquery CTE. The hide-options wrapper is applied
   /// last.
   /// </summary>
   public async Task<QueryBuilder> ComposeCteQueryAsync()
   {
      using var mScopeConstructCteQuery = TraceEventsLogger.DeriveTraceEventsLogScope("Composing series CteQuery");
      // The with-expression copies the additional config with DataSort cleared, so the formula
      // subqueries carry no ordering; sorting is added later on MainQuery and the outer query.
      // Filter groups and RLS filters are passed as deep copies rather than as the shared lists.
      var cteBuilders = await ConstructFormulaSubqueriesAsync(DataConfigAdditional with {DataSort = null}, "SqlModeSeriesMainQuery",
                                                              SUBQUERIES_ALIAS_PREFIX,
                                                              DataConfigAdditional.DataFilterGroups?.Select(s => s
                                                                  ?.DeepCopy()).ToList(),
                                                              DataConfigAdditional.RlsFilters?.Select(s => s
                                                                  ?.DeepCopy()).ToList());

      var allSubQueries = cteBuilders;
      
      // Category fields become the main dimension of FilterBySqlCode, read from the MainQuery CTE.
      var selectedCategories = DataConfigs["categories"].Data.Select(s =>
         new FieldInfo()
         {
            Id = s.Properties.Id,
            Alias = s.Properties.Title
         }).ToList();
      
      // Either creates the filter object or overwrites the two fields on the existing one, so any
      // other settings it already holds are kept.
      if (FilterBySqlCode == null)
      {
         FilterBySqlCode = 
            new FilterBySqlCode { MainDimensionFields = selectedCategories, MainDimensionFromPart = $" FROM {DatabaseQueryHandler.QuoteIdentifier("MainQuery")}" };
      }
      else
      {
         FilterBySqlCode.MainDimensionFields = selectedCategories;
         FilterBySqlCode.MainDimensionFromPart = $" FROM {DatabaseQueryHandler.QuoteIdentifier("MainQuery")}";
      }

      // Copies every config key but keeps items only for dimension configs; measures and other
      // types get an empty list, so the dimension queries built from this map select no measures.
      var mainDataConfigs = new Dictionary<string, DataConfig>(DataConfigs.Count);
      foreach (var (key, value) in DataConfigs)
      {
         if (value.Type == GraphDataConfigSchemaType.dimensions)
         {
            var dataConfig = new DataConfig(value.Type, value.Data);
            mainDataConfigs.Add(key, dataConfig);
         }
         else
         {
            var dataConfig = new DataConfig(value.Type, []);
            mainDataConfigs.Add(key, dataConfig);
         }
      }

      var mainQuery = await GetCategoriesMainQueryAsync(mainDataConfigs, cteBuilders);

      var seriesMainQuery = await ConstructAllDimensionsQueryAsync(mainDataConfigs, DataConfigs, DataConfigAdditional.DataFilterGroups, DataConfigAdditional.RlsFilters, cteBuilders, false, UsedGraphType, SERIES_MAIN_QUERY_ALIAS);

      var duplicateCte = FindDuplicateCte(seriesMainQuery, allSubQueries);
      var withoutSeriesMainQuery = duplicateCte != null;
      var seriesQueryAlias = withoutSeriesMainQuery ? duplicateCte.CteAlias : SERIES_MAIN_QUERY_ALIAS;
      
      // Keyed by column title. Add throws ArgumentException on a repeated title, so two items with
      // the same title across dimensions, measures, formulas or the extra column make composition
      // fail; only the sort columns use TryAdd.
      var selectArguments = new Dictionary<string, string>();

      foreach (var dimensions in DataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions))
      {
         foreach (var dimensionL1 in dimensions.Value.Data)
         {
            var queryAlias = string.Equals(dimensions.Key, "series", StringComparison.Ordinal) ?  seriesQueryAlias : "MainQuery";
            selectArguments.Add(dimensionL1.Properties.Title, $"{DatabaseQueryHandler.QuoteIdentifier(queryAlias)}.{DatabaseQueryHandler.QuoteIdentifier(dimensionL1.Properties.Title)}");
         } 
      }

      // Conditional-format source fields, extra hint configs and measures each get their select
      // expressions from the formula subqueries.
      await GetFormulaSelectArgumentsAsync(selectArguments, allSubQueries, DataConfigAdditional.ConditionalFormatSourceFields);
      
      if (DataConfigAdditional.ExtraHints != null)
      {
         await GetFormulaSelectArgumentsAsync(selectArguments, allSubQueries, DataConfigAdditional.ExtraHints.FlatDataConfigs.Values.ToList());
      }
      
      foreach (var measures in DataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.measures))
      {
         await GetFormulaSelectArgumentsAsync(selectArguments, allSubQueries, measures.Value.Data);
      }
      
      var formulas = DataConfigs.GetSqlModeFormulas(DataConfigAdditional);
      foreach (var formula in formulas)
      {
         selectArguments.Add(formula.Properties.Title, $"{DatabaseQueryHandler.QuoteIdentifier("SqlModeSeriesMainQuery")}.{DatabaseQueryHandler.QuoteIdentifier(formula.Properties.Title)}");
      }
      
      if (!string.IsNullOrEmpty(AddToSelectArguments))
      {
         // The extra select text is used as both key and expression, so it goes into the select
         // list unchanged.
         selectArguments.Add(AddToSelectArguments, AddToSelectArguments);
      }
      
      if (DataConfigAdditional.DataSort != null)
      {
         // Non-formula sort columns are exposed from MainQuery so the outer ORDER BY can reference
         // them. TryAdd leaves a column that is already selected untouched.
         var fromMainQuery = DataConfigAdditional.DataSort.Where(w => w.Properties.Type != ConfigValueType.formula)
                                                 .Select(s => new DataConfigItem(s.Properties.Type.GetValueOrDefault(), s.Properties)).ToList();

         foreach (var dataConfigItem in fromMainQuery)
         {
            selectArguments.TryAdd(dataConfigItem.Properties.Title, $"{DatabaseQueryHandler.QuoteIdentifier("MainQuery")}.{DatabaseQueryHandler.QuoteIdentifier(dataConfigItem.Properties.Title)}");
         }
      }

      var fromPartTrimmedCte = GetCteFromPart(allSubQueries, withoutSeriesMainQuery, seriesQueryAlias);
      var orderByPartTrimmedCte = GetCteOrderPart(allSubQueries, withoutSeriesMainQuery, seriesQueryAlias);
      
      var cteQuery = new QueryBuilder(DatabaseQueryHandler)
                     {
                         FromPart = fromPartTrimmedCte,
                         OrderByPart = orderByPartTrimmedCte
                     };
      
      cteQuery.AddSelectElements(selectArguments);
      cteQuery.AddCte("MainQuery", mainQuery);

      if (!withoutSeriesMainQuery)
      {
         cteQuery.AddCte(SERIES_MAIN_QUERY_ALIAS, seriesMainQuery);
      }
      
      foreach (var cteBuilder in allSubQueries.SelectMany(s => s.CTEs))
      {
         cteQuery.AddCte(cteBuilder.Key, cteBuilder.Value);
      }
      
      if (Options != null)
      {
         var where = GetHideOptionsWherePart();
         
         if (!string.IsNullOrEmpty(where))
         {
            // Applied only when Options exists and yields a non-empty condition; the composed
            // query is then replaced by the result of GetHideOptionsQueryAsync.
            cteQuery = await GetHideOptionsQueryAsync(cteQuery, cteBuilders, where, false);
         }
      }
      
      mScopeConstructCteQuery.Log($"Resulting cte query: {cteQuery}");
      return cteQuery;
   }

   /// <summary>
   /// Builds MainQuery from every dimension config except "series". Without non-formula sort items
   /// it is that dimension query with paging. Otherwise it becomes a query over two CTEs: the
   /// categories and a sorting query that computes the sort values per category.
   /// </summary>
   private async Task<QueryBuilder> GetCategoriesMainQueryAsync(Dictionary<string, DataConfig> mainDataConfigs, List<CTEBuilder> subQueries)
   {
      // Formula-only sort lists do not trigger the sorting query, because formula values can come
      // from the categories query itself.
      bool withSortingQuery = DataConfigAdditional.DataSort != null && DataConfigAdditional.DataSort.Exists(a => a.Properties.Type != ConfigValueType.formula);
      
      var mainDataConfigAdditional = GetMainDataConfigAdditional();

      var resultDataConfigs = mainDataConfigs.Where(w => !string.Equals(w.Key, "series", StringComparison.Ordinal)).ToDictionary(k => k.Key, v => v.Value);

      var limit = Options?.Pager?.Size;
      // Offset is Size * (Page - 1) when Size is positive; for example Size 20 and Page 3 give
      // offset 40 and limit 20. When Size is null or not positive, offset is null while limit
      // keeps the Size value.
      var offset = Options?.Pager?.Size > 0
                      ? Options.Pager.Size * (Options.Pager.Page - 1)
                      : default(int?);

      var mainQuery = await ConstructAllDimensionsQueryAsync(resultDataConfigs,
                                                             DataConfigs,
                                                             mainDataConfigAdditional.DataFilterGroups?.ToList(),
                                                             mainDataConfigAdditional.RlsFilters?.ToList(),
                                                             subQueries,
                                                             false,
                                                             UsedGraphType);

      if (withSortingQuery)
      {
         var sortingQueryDataConfig = new Dictionary<string, DataConfig>();
            
         // The sorting query groups by the same categories and treats each non-formula sort item
         // as a measure, so it yields one sort value per category.
         sortingQueryDataConfig["categories"] = DataConfigs["categories"];
         var fromMainQuery = DataConfigAdditional.DataSort.Where(w => w.Properties.Type != ConfigValueType.formula)
                                                 .Select(s => new DataConfigItem(s.Properties.Type.GetValueOrDefault(), s.Properties)).ToList();
         
         sortingQueryDataConfig["values"] = new DataConfig(GraphDataConfigSchemaType.measures, fromMainQuery);
         // Runs a separate StandardQueryComposer with no FilterBySqlCode and no total part. It
         // receives the same additional config as the categories query, so both apply the same
         // filters.
         var sortQuery = await new StandardQueryComposer(InputData with
         {
            DataConfigs = sortingQueryDataConfig,
            DataConfigAdditional = mainDataConfigAdditional,
            FilterBySqlCode = null,
            TotalPart = false,
            SubQueriesPostfix = SORTING_QUERY_ALIAS
         }).ComposeCteQueryAsync();

         var cteQuery = new QueryBuilder(DatabaseQueryHandler);

         cteQuery.AddCte("CategoriesMainQuery", mainQuery);
         cteQuery.AddCte(SORTING_QUERY_ALIAS, sortQuery);

         // Keys are category titles, so the select list holds category columns from
         // CategoriesMainQuery and sort values from the sorting CTE.
         var categoryAliases = DataConfigs["categories"].Data.ToDictionary(k => k.Properties.Title,
                                                                           v => $"{DatabaseQueryHandler.QuoteIdentifier("CategoriesMainQuery")}.{DatabaseQueryHandler.QuoteIdentifier(v.Properties.Title)}");
         
         var valuesAliases = sortingQueryDataConfig["values"].Data.ToDictionary(k => k.Properties.Title,
                                                                           v => string.Concat(DatabaseQueryHandler.QuoteIdentifier(SORTING_QUERY_ALIAS), ".", DatabaseQueryHandler.QuoteIdentifier(v.Properties.Title)));
         
         cteQuery.AddSelectElements(categoryAliases);
         cteQuery.AddSelectElements(valuesAliases);
         var fromPartTrimmedCte = new StringBuilder();
         fromPartTrimmedCte.Append($" FROM {DatabaseQueryHandler.QuoteIdentifier("CategoriesMainQuery")}");
         // The LEFT JOIN keeps categories that have no sort row; it matches on equality of every
         // category column.
         fromPartTrimmedCte.Append($" LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(SORTING_QUERY_ALIAS)}");
         
         var configs = DataConfigs["categories"];
         var joins = new List<string>();
         foreach (var dataConfigItem in configs.Data)
         {
            var @alias = dataConfigItem.Properties.Title;
            joins.Add($"{DatabaseQueryHandler.QuoteIdentifier("CategoriesMainQuery")}.{DatabaseQueryHandler.QuoteIdentifier(alias)} = {DatabaseQueryHandler.QuoteIdentifier(SORTING_QUERY_ALIAS)}.{DatabaseQueryHandler.QuoteIdentifier(alias)}");
         }

         fromPartTrimmedCte.Append($" ON {string.Join(" AND ", joins)}");
         cteQuery.FromPart = fromPartTrimmedCte.ToString();

         var orderByConditions = new List<string>();
         // Formula sort items are ordered by the categories query column only when that formula is
         // selected in a non-series dimension, and they are skipped otherwise. Every other item is
         // ordered by the sorting CTE column. At least one non-formula item exists here, so ORDER
         // BY is never empty.
         foreach (var item in DataConfigAdditional.DataSort)
         {
            var itemTitle = item.Properties.Title;
            var queryAlias = $"{SORTING_QUERY_ALIAS}";
            
            if (item.Properties.Type == ConfigValueType.formula)
            {
               var selectedFormulaId = resultDataConfigs.Values.SelectMany(dataConfig => dataConfig.Data).Where(w => w.Type == ConfigValueType.formula)
                                                        .Select(dataConfigItem => dataConfigItem.Properties.Id).Contains(item.Properties.Id);

               if (!selectedFormulaId)
               {
                  continue;
               }

               // The title is looked up by Id across all configs; First throws if no item has that
               // Id.
               itemTitle = DataConfigs.Values.SelectMany(x => x.Data).First(x => x.Properties.Id == item.Properties.Id)
                              .Properties.Title;
               queryAlias = "CategoriesMainQuery";
            }
            
            var dir = DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault(), null);
            var orderByPartCondition = $"{DatabaseQueryHandler.QuoteIdentifier(itemTitle)} {dir}";

            orderByConditions.Add($"{DatabaseQueryHandler.QuoteIdentifier(queryAlias)}.{orderByPartCondition}");
         }
         
         cteQuery.OrderByPart = $" ORDER BY {string.Join(", ", orderByConditions)}";
         // Paging goes onto the combined query after ORDER BY, so each page follows the requested
         // sort order.
         cteQuery.AddLimitOffset(limit, offset);
         return cteQuery;
      }

      mainQuery.AddLimitOffset(limit, offset);
      return mainQuery;
   }
   
   /// <summary>
   /// Starts from MainQuery and LEFT JOINs the series query on every category column, so categories
   /// with no series rows still appear. Each remaining subquery is joined through GetCteJoins. When
   /// that returns an empty string, meaning there is no join condition, the subquery is CROSS
   /// JOINed instead. The subquery whose alias is the series alias is skipped because it is already
   /// joined.
   /// </summary>
   private string GetCteFromPart(IEnumerable<CTEBuilder> allSubQueries, bool withoutSeriesMainQuery, string seriesQueryAlias)
   {
      var fromPartTrimmedCte = new StringBuilder();
      fromPartTrimmedCte.Append($" FROM {DatabaseQueryHandler.QuoteIdentifier("MainQuery")}");
      
      if (withoutSeriesMainQuery)
      {
         var joinedQueryAlias = seriesQueryAlias;
         fromPartTrimmedCte.Append($" LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(joinedQueryAlias)}");
         fromPartTrimmedCte.Append($" ON {string.Join(" AND ", GetJoinsToMainQuery(joinedQueryAlias))}");
      }
      else
      {
         fromPartTrimmedCte.Append($" LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(SERIES_MAIN_QUERY_ALIAS)}");
         fromPartTrimmedCte.Append($" ON {string.Join(" AND ", GetJoinsToMainQuery(SERIES_MAIN_QUERY_ALIAS))}");
      }

      foreach (var query in allSubQueries)
      {
         if (!string.Equals(query.CteAlias, seriesQueryAlias, StringComparison.Ordinal))
         {
            var joinsPart = GetCteJoins(query, DataConfigs, seriesQueryAlias);
            if (joinsPart == string.Empty)
            {
               fromPartTrimmedCte.Append($" CROSS JOIN {DatabaseQueryHandler.QuoteIdentifier(query.CteAlias)}");
            }
            else
            {
               fromPartTrimmedCte.Append($" LEFT JOIN {DatabaseQueryHandler.QuoteIdentifier(query.CteAlias)} ON {joinsPart}");
            }
         }
      }
      return fromPartTrimmedCte.ToString();
   }

   /// <summary>
   /// Yields one "MainQuery.title = alias.title" equality per category item, in category order; the
   /// caller joins them with AND.
   /// </summary>
   private IEnumerable<string> GetJoinsToMainQuery(string joinedQueryAlias)
   {
      var categories = DataConfigs["categories"];

      return categories.Data.Select(configItem => configItem.Properties.Title).Select(alias => $"{DatabaseQueryHandler.QuoteIdentifier("MainQuery")}.{DatabaseQueryHandler.QuoteIdentifier(alias)} = {DatabaseQueryHandler.QuoteIdentifier(joinedQueryAlias)}.{DatabaseQueryHandler.QuoteIdentifier(alias)}").ToList();
   }
   
   /// <summary>
   /// Returns an empty string for a null or empty sort list. Only formula and field items are
   /// ordered; other sort types are dropped. An item belongs to the series query only when a series
   /// item has the same Id and type; every other item is read from MainQuery.
   /// </summary>
   private string GetCteOrderPart(IEnumerable<CTEBuilder> cteBuilders, bool withoutSeriesMainQuery, string seriesQueryAlias)
   {
      if (DataConfigAdditional.DataSort == null)
      {
         return string.Empty;
      }
      
      if (DataConfigAdditional.DataSort.Count == 0)
      {
         return string.Empty;
      }
      
      var orderByParts = new List<string>();
      foreach (var item in DataConfigAdditional.DataSort)
      {
         if (item.Properties.Type is ConfigValueType.formula or ConfigValueType.field)
         {
            var itemTitle = item.Properties.Title;
            
            if (item.Properties.Type == ConfigValueType.formula)
            {
               // Formula sort items carry an Id, so the column title is taken from the config item
               // with that Id; First throws if none exists.
               itemTitle = DataConfigs.Values.SelectMany(x => x.Data).First(x => x.Properties.Id == item.Properties.Id)
                                      .Properties.Title;
            }
            
            var dir = DatabaseQueryHandler.ExpressionBuilder.GetSortOrderPart(item.Properties.SortType.GetValueOrDefault(), null);

            var isSeriesItem = DataConfigs["series"].Data.Any(x => x.Properties.Id == item.Properties.Id && x.Type == item.Properties.Type);
            var queryAlias = isSeriesItem ? seriesQueryAlias : "MainQuery";

            var orderByPartCondition = $"{DatabaseQueryHandler.QuoteIdentifier(queryAlias)}.{DatabaseQueryHandler.QuoteIdentifier(itemTitle)} {dir}";

            orderByParts.Add(orderByPartCondition);
         }
      }

      // Returns an empty string if every sort item was of another type.
      return orderByParts.Count > 0
                ? $" ORDER BY {string.Join(", ", orderByParts)}"
                : string.Empty;
   }
}
