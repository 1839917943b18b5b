/*
 * Builds and runs SQL for the database handler through QueryBuilder. It applies a data set's
 * stored transformations to a query, records ETL transfer job rows, and checks whether a field's
 * values are unique enough for a model relationship. It also reads data in pages or streams,
 * infers a query's schema with integer ranges and string lengths, formats doubles, and turns
 * dashboard expression properties into one aggregated statement. ValidateModelConnection relies on
 * IsFieldConnectableAsync, which builds its base query through ApplyTransformationsAsync or
 * ConstructDataWarehouseBaseQueryAsync and then compares two counts. Most methods read
 * DatabaseContext directly, and SetEtlTableTransferStatusAsync writes to it.
 */
using ExpressionBuilder.Common;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Logging;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.Formulas;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.Infrastructure;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.DataSet;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ETL;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.DataSet;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using DataSetMapping = ZaldeTec.SerializationTypes.DataSetMapping;

namespace ZaldeTec.DataHandlers
{
    public abstract partial class AbstractDatabaseHandler : AbstractDataHandler, IDatabaseSource
    {
        /// <summary>
        /// Returns the query unchanged, without loading the data set, when no transformation rows
        /// exist for the id. Otherwise it learns the query's current result fields and lets the
        /// data set's own source handler rewrite the query with the ordered transformations. The
        /// same id is used here as a data set id and passed to GetTransformations as an EtlTable
        /// id.
        /// </summary>
        public async Task<QueryBuilder> ApplyTransformationsAsync(QueryBuilder query, int dataSetId, CancellationToken cToken = default)
        {
            var transformations = await GetTransformations(dataSetId, cToken);

            if(transformations.Count > 0)
            {
                // Single is a synchronous call and throws unless exactly one data set has this id.
                var dataSet = DatabaseContext.DataSets.Include(s => s.DataSource)
                    .ThenInclude(x => x!.Parameters)
                    .Include(s => s.Fields)
                    .Single(s => s.Id == dataSetId);

                var dataSourceHandler = DataHandlersService.GetDataSourceHandler(dataSet);

                // The query is run with 1 as the row argument only to read back its Fields list,
                // which the handler needs to resolve field references in the transformations.
                var dataSetFields = (await QueryDataService.GetQueryResultAsync(dataSet, query, 1, true, false, cToken)).QueryData.ToEtlQueryResult().Fields.ToList();
                
                // The handler comes from the data set, so it can be a different handler type than
                // this one.
                query = await dataSourceHandler.ConstructQueryByTransformations(query, dataSet.DataSource!, dataSetFields, transformations, null, false, cToken);
            }

            return query;
        }

        /// <summary>
        /// Reads the table's transformation rows without tracking, in ascending SortOrder, and maps
        /// each one to a view model. A row whose conversion throws is left out, so the list can be
        /// shorter than the row count, and the order of the remaining rows is kept.
        /// </summary>
        protected async Task<List<DataSetTransformationViewModel>>
            GetTransformations(int etlTableId, CancellationToken cToken = default)
        {
            var etlTableTransformationModels = await DatabaseContext.EtlTableTransformations
                .Where(x => x.EtlTableId == etlTableId).OrderBy(x => x.SortOrder).AsNoTracking().ToListAsync(cToken);
            var transformations = new List<DataSetTransformationViewModel>(etlTableTransformationModels.Count);

            foreach(var trn in etlTableTransformationModels)
            {
                try
                {
                    transformations.Add(new DataSetTransformationViewModel
                    {
                        SortOrder = trn.SortOrder,
                        HasError = trn.HasError,
                        TransformationType = Enum.Parse<DataSetTransformationType>(trn.TransformType),
                        TransformationParams = trn.TransformationTyped
                    });
                }
                catch(Exception)
                {
                }
            }

            return transformations;
        }

        /// <summary>
        /// Each call inserts a new DataTransferJobInfo row and saves at once; it never updates an
        /// earlier row, so a job's start and end are recorded as separate rows when it is called
        /// twice.
        /// </summary>
        public async Task SetEtlTableTransferStatusAsync(EtlTable etlTable, string userId, string userName,
            DataTransferJobStatus status, DateTime dateStart, DateTime? dateEnd, string? comment,
            CancellationToken cToken = default)
        {
            await DatabaseContext.DataTransferJobInfos.AddAsync(new DataTransferJobInfo
                {
                    EtlTableId = etlTable.Id,
                    UserId = userId,
                    UserName = userName,
                    DateStart = dateStart,
                    DateEnd = dateEnd,
                    Status = status,
                    Comment = comment
                },
                cToken);

            // SaveChangesAsync also writes any other changes pending on the same context.
            await DatabaseContext.SaveChangesAsync(cToken);
        }

        /// <summary>
        /// Builds a LEFT JOIN LATERAL to a subquery that selects the field from the base query,
        /// filtered by the given where part and limited to one row. Joining ON 1 = 1 keeps every
        /// outer row, and the variable name becomes the subquery alias. Derived handlers can
        /// override this.
        /// </summary>
        public virtual string GetSubQueryForTransformationFill(string subqueryWherePart, string baseQueryName,
            string subQueryName, (bool IsFirst, string? IdPropertyName, string FieldName, string VariableName) arg)
        {
            var subQuery = new QueryBuilder(this)
            {
                SelectPart = QuoteIdentifier(arg.FieldName),
                FromPart = $"{QuoteIdentifier(baseQueryName)} {ExpressionBuilder.Alias(subQueryName)}",
                WherePart = subqueryWherePart
            }.AddLimitOffset(1, null, false, true);
            return $"{DatabaseConstants.LeftJoinLateral} " +
                   $"{ExpressionBuilder.SubQuery(subQuery.ToString(), arg.VariableName)} " +
                   "ON 1 = 1";
        }

        /// <summary>
        /// The base version returns the query untouched; the Task return lets overrides do
        /// asynchronous work.
        /// </summary>
        public virtual Task<string> ModifyQueryForeStorableDotnetTypesAsync(DataSource dataSource, string query,
            CancellationToken cToken = default)
        {
            return Task.FromResult(query);
        }

        /// <summary>
        /// ManyToOne checks only the left field, OneToMany only the right, OneToOne both; any other
        /// type returns true without a query. For OneToOne, a failing left field short-circuits the
        /// &amp;&amp; so the right field is never queried.
        /// </summary>
        public async Task<bool> ValidateModelConnection(int leftFieldId, int rightFieldId,
            ModelRelationshipType relationshipType, CancellationToken cToken = default)
        {
            var isValid = true;
            if(relationshipType is ModelRelationshipType.ManyToOne or ModelRelationshipType.OneToOne)
            {
                isValid = await IsFieldConnectableAsync(leftFieldId, cToken);
            }

            if(relationshipType is ModelRelationshipType.OneToOne or ModelRelationshipType.OneToMany)
            {
                isValid = isValid && await IsFieldConnectableAsync(rightFieldId, cToken);
            }

            return isValid;
        }

        /// <summary>
        /// A field is connectable when COUNT(field) equals COUNT(DISTINCT field); both skip NULLs,
        /// so NULLs never make it fail. For example, values A, B, B give 3 against 2 and return
        /// false, while A, NULL, B give 2 against 2 and return true. FirstAsync throws when the
        /// field or its table does not exist.
        /// </summary>
        private async Task<bool> IsFieldConnectableAsync(int fieldId, CancellationToken cToken = default)
        {
            var field = await DatabaseContext.EtlTableFields
                .AsNoTracking()
                .FirstAsync(f => f.Id == fieldId, cToken);

            var table = await DatabaseContext.EtlTables
                .AsNoTracking()
                .FirstAsync(f => f.Id == field.EtlTableId, cToken);

            var tableParameters = await DatabaseContext.EtlTableParameters
                .AsNoTracking()
                .Where(x => x.EtlTableId == table.Id)
                .ToListAsync(cToken);
            var dataSourceId = table.GetDataSourceId();
            DataSource targetDataSource;
            // Section access tables are counted on the single standard read-and-write data source;
            // SingleAsync throws when there is none or more than one.
            if(table is SectionAccessTable)
            {
                targetDataSource = await DatabaseContext.DataSources
                    .Include(s => s.Parameters)
                    .AsNoTracking()
                    .SingleAsync(s => s.Category == DataSourceCategory.Standard &&
                                      s.AccessDataType == AccessDataType.ReadAndWrite, cToken);
            }
            else
            {
                targetDataSource = await DatabaseContext.DataSources.Include(i => i.Parameters)
                    .AsNoTracking()
                    .FirstAsync(f => f.Id == dataSourceId, cToken);
            }

            // Direct data sets are counted over their stored query string with transformations
            // applied, and every other table uses the warehouse base query.
            var isDirect = table is DataSet { IsDirect: true };

            var q = new QueryBuilder(this);
            if(isDirect)
            {
                // First throws when the table has no query string parameter, and the Value is
                // assumed non-null.
                q.OuterQuery = tableParameters.First(f => f.Name == DataSourceParameter.NameQueryString).Value!;
                q = await ApplyTransformationsAsync(q, field.EtlTableId, cToken);
            }
            else
            {
                q = await ConstructDataWarehouseBaseQueryAsync(table,cToken);
            }

            var fieldName = (string)ExpressionBuilder.CastToString(QuoteIdentifier(field.ColumnAlias), false);

            // The base query is wrapped as the subquery innerQuery so the count runs over its
            // whole result.
            var query = new QueryBuilder(this)
            {
                FromPart = ExpressionBuilder.SubQuery(q.ToString(), "innerQuery"),
                SelectPart = "COUNT(" + fieldName + ")"
            };

            // The clone keeps the same FROM, so the two counts read the same rows and differ only
            // in the select list.
            var countDistinctQueryBuilder = query.Clone();
            countDistinctQueryBuilder.SelectPart = $"{DatabaseConstants.CountAggregateFunc}({DatabaseConstants.Distinct}({fieldName}))";

            var countQueryResult = (await GetDataSourceQueryResult(targetDataSource, isDirect, query, 1, false, false, null, cToken)).QueryData;
            var countDistinctResult =
                (await GetDataSourceQueryResult(targetDataSource, isDirect, countDistinctQueryBuilder, 1, false, false, null, cToken)).QueryData;
            // The first cell of the single result row is parsed; int.Parse throws on a null,
            // non-numeric or out-of-range value.
            var count = int.Parse(countQueryResult.QueryResult[0][0]);
            var countDistinct = int.Parse(countDistinctResult.QueryResult[0][0]);

            return count == countDistinct;
        }

        /// <summary>
        /// Pages through the query with limit and offset on a clone, so the caller's builder is not
        /// changed. For example, offset 1000 and limit 500 ask for 500 rows after the first 1000,
        /// and which rows those are depends on the query's ordering.
        /// </summary>
        public virtual async Task<QueryData> ExtractDataBulkAsync(DataSource dataSource, QueryBuilder query, int offset,
            int limit, CancellationToken cToken = default)
        {
            var connectionString = GetConnectionStringFromParameters(dataSource.Parameters!);

            var result = query.Clone().AddLimitOffset(limit, offset);

            return (await GetQueryResult(connectionString, result, null, true, false, true, null, cToken)).QueryData;
        }

        public virtual Task<QueryResultStreaming> GetDataSourceQueryResultStreamedAsync(DataSource dataSource,
            string readingQuery, TimeSpan? timeOut = null, string? userName = null, CancellationToken cToken = default)
        {
            return GetQueryResultStreamedAsync(dataSource, readingQuery, userName, cToken);
        }

        /// <summary>
        /// The reading query becomes the inner query of a new builder so a limit and an optional
        /// offset can be added before it is streamed.
        /// </summary>
        public virtual Task<QueryResultStreaming> GetDataBulkStreamedAsync(DataSource dataSource, string readingQuery,
            int limit, int? offset = null, string? userName = null, CancellationToken cToken = default)
        {
            var extractingQuery = new QueryBuilder(this, readingQuery).AddLimitOffset(limit, offset);
            return GetQueryResultStreamedAsync(dataSource, extractingQuery.ToString(), userName, cToken);
        }

        public virtual string GetParameterString(string parameterName)
        {
            return "@" + parameterName;
        }

        /// <summary>
        /// Runs the query once only to read its column metadata, then runs one aggregate query over
        /// the same OuterQuery and writes the results back into those field objects. Integer
        /// columns get Min and Max, for example Min_Qty and Max_Qty for a Qty column. String
        /// columns get their longest length in Max when includeStringsMaxLength is true. When it is
        /// false, string columns are removed from the returned array.
        /// </summary>
        public async Task<QueryFieldData[]> GetQuerySchemaAsync(DataSource dataSource, QueryBuilder query,
            bool includeStringsMaxLength = false, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(dataSource.Parameters);
            ArgumentNullException.ThrowIfNull(query, nameof(query));

            var q = query.ToString();
            var connectionString = GetConnectionStringFromParameters(dataSource.Parameters!);

            List<string> minMaxFields;
            QueryFieldData[] queryFieldsInfo;
            // Only FieldsData is used, and the reader is disposed at once without reading rows.
            using(var dr = await GetQueryResultStreamedAsync(dataSource, q, null, cToken, query.QueryParameters.ToArray()))
            {
                queryFieldsInfo = dr.FieldsData;
            }

            minMaxFields = new List<string>();

            if(!includeStringsMaxLength)
            {
                queryFieldsInfo = queryFieldsInfo.Where(qf => qf.DataType != DataSetFieldDataType.String).ToArray();
            }

            foreach(var field in queryFieldsInfo)
            {
                var columnAlias = (string)ExpressionBuilder.Field(field.ColumnAlias);
                if(field.DataType == DataSetFieldDataType.Integer)
                {
                    minMaxFields.Add("MIN(" + columnAlias + ") as " + QuoteIdentifier("Min_" + field.ColumnAlias));
                    minMaxFields.Add("MAX(" + columnAlias + ") as " + QuoteIdentifier("Max_" + field.ColumnAlias));
                }
                else if(includeStringsMaxLength && field.DataType == DataSetFieldDataType.String)
                {
                    minMaxFields.Add("MAX(LENGTH(" + columnAlias + ")) as " +
                                     QuoteIdentifier("MAXLENGTH_" + field.ColumnAlias));
                }
            }

            if(minMaxFields.Count > 0)
            {
                // The new builder reads from the original OuterQuery aliased as query. AddCtesFrom
                // brings over the original query's CTEs so any names they define stay in scope.
                var gq = new QueryBuilder(query.DbHandler)
                {
                    SelectPart = ExpressionBuilder.GetSelectPart(minMaxFields),
                    FromPart = $"({query.OuterQuery}) {ExpressionBuilder.Alias(QuoteIdentifier("query"))}"
                };
                gq.AddCtesFrom(query);

                object?[]? queryResultRow = null;

                using(var dr = await GetQueryResultStreamedAsync(dataSource, gq.ToString(), null ,cToken,
                                query.QueryParameters.ToArray()))
                {
                    // An aggregate without GROUP BY yields one row even over no input rows, with
                    // NULL results, which is why First is used and nulls are handled below.
                    queryResultRow = dr.RowsDataStreaming.First();
                    var queryFields = dr.FieldsData;

                    for(var i = 0; i < queryFields.Length; i++)
                    {
                        var field = queryFields[i];
                        // Each result column is matched back to its source field by the prefix
                        // added when the select list was built.
                        var qf = queryFieldsInfo.FirstOrDefault(f =>
                            field.ColumnAlias == "Min_" + f.ColumnAlias ||
                            field.ColumnAlias == "Max_" + f.ColumnAlias ||
                            field.ColumnAlias == "MAXLENGTH_" + f.ColumnAlias);

                        if(qf != null)
                        {
                            var index = Array.FindIndex(dr.FieldsData, f => f.Equals(field));
                            var v = queryResultRow[index];
                            // NULL or DBNull becomes null; any other value goes through
                            // Convert.ToInt64.
                            var value = v is null or DBNull ? null : (long?)Convert.ToInt64(v);

                            if(field.ColumnAlias.Equals("Min_" + qf.ColumnAlias))
                            {
                                qf.Min = value;
                            }
                            else if(field.ColumnAlias.Equals("Max_" + qf.ColumnAlias))
                            {
                                qf.Max = value;
                            }
                            else if(field.ColumnAlias == "MAXLENGTH_" + qf.ColumnAlias)
                            {
                                // String lengths share the Max property with integer maxima, so
                                // Max on a string field holds its longest length.
                                qf.Max = value;
                            }
                        }
                    }
                }
            }

            return queryFieldsInfo;
        }

        /// <summary>
        /// Counts the integer digits with log10, allows 13 minus that many decimals but never fewer
        /// than 3, formats with the invariant culture, then trims trailing zeros and a trailing
        /// dot. For 1234.5: log10 is about 3.09, giving 4 digits and 9 decimals, so
        /// "1234.500000000" becomes "1234.5". For 100, "100.0000000000" becomes "100". Infinity and
        /// NaN give null.
        /// </summary>
        protected static string? GetDoubleValueStringRepresentation(double doubleValue)
        {
            var characteristicBitsCount = (int)(Math.Log10(Math.Abs(doubleValue)) + 1);
            var fracPartSymbolsCount = 13 - characteristicBitsCount;
            fracPartSymbolsCount = fracPartSymbolsCount < 3
                ? 3
                : fracPartSymbolsCount;

            return double.IsInfinity(doubleValue) || double.IsNaN(doubleValue)
                ? null
                : doubleValue.ToString($"F{fracPartSymbolsCount}", CultureInfo.InvariantCulture).TrimEnd('0')
                    .TrimEnd('.');
        }

        /// <summary>
        /// Builds the SQL for a dashboard item's measures. It picks the date dimension and its
        /// group, adds date and user filters, and sets GROUP BY. It then takes FROM, JOIN and WHERE
        /// from the measure expression builder, can wrap aggregate subqueries, and finishes with a
        /// select list that is a single total or the date plus each dimension.
        /// </summary>
        public async Task<string?> ConvertExpressionPropertiesToSqlAsync(
            List<IBaseExpressionProperties> expressionPropertiesList,
            DataConfigItem item,
            IReadOnlyDictionary<string, DataConfig> dataConfigs, bool total, List<CTEBuilder> cteBuilders,
            string? dimensionSubQueryAlias = null, CancellationToken cToken = default)
        {
            List<BoolExpressionPart>? filterParts;
            // The builder's CreateQueryFromProperties result supplies the table, joins, condition,
            // aggregate parts and result fields used further down.
            var measureQueryExpressionBuilder = new MeasureQueryExpressionBuilder<IBaseExpressionProperties>(expressionPropertiesList, this,
                item.DataSourceId, dataConfigs);

            var qb = new QueryBuilder(this);

            string? dateGroupField = null;
            var isTimeVarying = item.IsTimeVarying;


            var dateDimension =
                item.DimensionInfo.FirstOrDefault(x => x.Type == DimensionType.Date && x.IsUsed);

            string? dateDimensionSql = null;
            DateTimeGroups? dateGroup = null;

            var attributeDimensions =
                item.DimensionInfo.Where(x => x.Type == DimensionType.Attribute && x.IsUsed).ToList();
            // The item's ResultDimensionGroup is used when it is among the selected groups;
            // otherwise the group with the lowest numeric enum value wins. For example, selected
            // values 3 and 1 with a result group outside them give the group with value 1.
            if(dateDimension is { SelectedDateGroups.Count: > 0 })
            {
                dateGroup = dateDimension.SelectedDateGroups.Contains(item.ResultDimensionGroup)
                    ? item.ResultDimensionGroup!.Value
                    : dateDimension.SelectedDateGroups.OrderBy(x => (int)x).First();

                dateDimensionSql = (await QueryBuilderHelper.GetDateDimensionSqlAsync(this,
                    dateDimension.SourceDataField,
                    dateDimension.DataSourceId,
                    dataConfigs,
                    expressionPropertiesList,
                    typeof(DashboardQueryExpressions),
                    cteBuilders,
                    dateGroup.Value)).Sql;

                // For a nullable DateTime dimension, the expression becomes a CASE that yields the
                // default string value when ISNULL of the group's filtering property is 0, and the
                // group expression otherwise.
                if(typeof(DateTime?) == dateDimension.DataType)
                {
                    dateDimensionSql = $"{DatabaseConstants.CaseStatement} " +
                                       $"{DatabaseConstants.WhenStatement} " +
                                       $"{DatabaseConstants.IsNullFunc}" +
                                       $"({dateGroup.Value.GetDateFilteringPropertyName(dateDimension)},0) " +
                                       $"{DatabaseConstants.EqualityCondition} 0 " +
                                       $"{DatabaseConstants.ThenStatement} " +
                                       $"{QueryConstants.DefaultStringValueForQueryWithDimensions} " +
                                       $"{DatabaseConstants.ElseStatement} " +
                                       $"{dateDimensionSql} " +
                                       $"{DatabaseConstants.EndStatement}";
                }
            }

            dateGroupField =
                $"{dateDimensionSql} {ExpressionBuilder.Alias(QueryConstants.DateDimensionQueryResultAlias)}";

            string? filtering = null;

            // The item's filter WHERE parts are combined into one condition, or left as null when
            // there is no filter.
            filterParts = item.FilterInfo?.FilterQuery.WhereParts ?? null;
            filtering = filterParts != null ? QueryBuilderHelper.CombineBoolClauses(filterParts, true) : null;

           
            // The item's date interval bounds are used only when the date dimension has
            // HasDefaultValue; otherwise both stay null.
            var hasDefaultValueForDateField = dateDimension is { HasDefaultValue: true };
            var queryStartDateValue = hasDefaultValueForDateField ? item.FilterInfo?.DateInterval?.Start : null;
            var queryEndDateValue = hasDefaultValueForDateField ? item.FilterInfo?.DateInterval?.End : null;
            // Date filtering is added only when no dimension subquery alias is given. Time-varying
            // items extend filtering through the ref argument. Other items get a BETWEEN clause on
            // the date field with start and end parameters.
            if(dimensionSubQueryAlias.IsNullOrEmpty())
            {
                if(isTimeVarying)
                {
                    AddTimeVaryingFilter(dateGroupField!, queryStartDateValue, queryEndDateValue, ref filtering);
                }
                else
                {
                    var (dateFilterClause, startDateParameter, endDateParameter) =
                        TimeVaryingQueryHelper.CreateBetweenBoolClause
                        (
                            dateGroupField!,
                            Db2Share.StartDateParameter,
                            QueryConstants.StartDateParameterDefaultValue,
                            Db2Share.EndDateParameter,
                            QueryConstants.EndDateParameterDefaultValue
                        );

                    // The parameters keep their default values unless the date field has a
                    // default, in which case the interval bounds replace them, null bounds
                    // included.
                    if(hasDefaultValueForDateField)
                    {
                        startDateParameter.Value = queryStartDateValue;
                        endDateParameter.Value = queryEndDateValue;
                    }

                    filtering = filtering.IsNullOrEmpty()
                        ? dateFilterClause
                        : $"{filtering} {DatabaseConstants.AndStatement} {dateFilterClause}";

                    // The parameters are registered on the builder so the rendered SQL can
                    // reference them.
                    qb.AddRangeQueryParameters(startDateParameter, endDateParameter);
                }
            }

            // For report-like items, total is true only when no attribute dimension is in use, and
            // neither the NOT NULL filter nor GROUP BY is set here. For other items, a total adds
            // a NOT NULL condition on the date alias, and a non-total groups by that alias or by
            // the subquery's date column.
            if(item.IsReportLike)
            {
                total = attributeDimensions.Count == 0;
            }
            else
            {
                if(total)
                {
                    if(filtering == null)
                    {
                        filtering = $"{ExpressionBuilder.Alias(QueryConstants.DateDimensionQueryResultAlias)} " +
                                    $"{DatabaseConstants.IsNotNullStatement}";
                    }
                    else
                    {
                        filtering += $" {DatabaseConstants.AndStatement} " +
                                     $"{ExpressionBuilder.Alias(QueryConstants.DateDimensionQueryResultAlias)} " +
                                     $"{DatabaseConstants.IsNotNullStatement}";
                    }
                }

                qb.GroupBy = total == false
                    ? dimensionSubQueryAlias is null
                        ? QuoteIdentifier(QueryConstants.DateDimensionQueryResultAlias)
                        : $"{QuoteIdentifier(dimensionSubQueryAlias)}.{QuoteIdentifier("date")}"
                    : null;
            }

            // Every range parameter held by the shared TimeVaryingQueryHelperService instance is
            // added, so the result depends on that instance's state when this runs.
            foreach(var a in ((TimeVaryingQueryHelperService)TimeVaryingQueryHelperService.Instance)
                    .RangeParameters.Values)
            {
                qb.AddQueryParameters(a);
            }

            var queryForExpressionProperties = measureQueryExpressionBuilder.CreateQueryFromProperties();

            // The trailing space keeps later appends to SelectPart separated.
            qb.SelectPart = $"{qb.SelectPart} ";
            // For time-varying items, the data source joins from the shared service are
            // deduplicated with ToHashSet and appended after the builder's own joins.
            qb.FromPart =
                $"{measureQueryExpressionBuilder.FromTableName} " +
                $"{ExpressionBuilder.Alias(measureQueryExpressionBuilder.FromTableAlias)} {queryForExpressionProperties.JoinPart}" +
                (isTimeVarying ? $" {string.Join(" ", ((ITimeVaryingQueryHelperService)TimeVaryingQueryHelperService.Instance).DataSourceJoins.ToHashSet())} " : "");

            if(queryForExpressionProperties.WherePart != null)
            {
                // When both exist, the item filter comes first and the builder's condition is
                // joined to it with AND.
                qb.WherePart = filtering == null
                    ? queryForExpressionProperties.WherePart
                    : $"{filtering} {DatabaseConstants.AndStatement} {queryForExpressionProperties.WherePart}";
            }

            // When aggregate subqueries exist, an EtlGeneratedSourceQueryBuilder collects them if
            // any belongs to a DataWarehouse config, and a plain QueryBuilder is used otherwise.
            // The dataConfigs indexer throws when an alias has no entry. The outer FROM becomes
            // one subquery selecting each aggregate under its config alias, and JOIN and WHERE are
            // cleared because they now live inside it.
            var aggrQueries = queryForExpressionProperties.AggrQb.Where(x => x != null).ToList();
            if(aggrQueries.Count != 0)
            {
                var q = aggrQueries.Any(x => dataConfigs[x!.FromTableAlias].Type == DataConfigType.DataWarehouse)
                    ? new EtlGeneratedSourceQueryBuilder(this)
                    : new QueryBuilder(this);

                var aggr = aggrQueries.Select(a =>
                {
                    // Inside the lambda, qb is the pattern variable for the ETL builder, not the
                    // outer query builder.
                    if(q is EtlGeneratedSourceQueryBuilder qb)
                    {
                        qb.Props.Add(a!);
                    }

                    return $"{a!.AggrExpression} {ExpressionBuilder.Alias(a.DataConfigAlias)}";
                }).ToList();

                // With OptimizeQueryResultSet, the relation condition keyword and the builder's
                // WHERE part are appended to the inner FROM part.
                q.FromPart = queryForExpressionProperties.OptimizeQueryResultSet
                    ? $"{q.FromPart} " +
                      $"{DatabaseConstants.RelationConditionPart} " +
                      $"{queryForExpressionProperties.WherePart}"
                    : q.FromPart;
                qb.FromPart =
                    $"{ExpressionBuilder.SubQuery($"{DatabaseConstants.SelectStatement} " +
                                                  $"{string.Join(", ", aggr)} " +
                                                  $"{DatabaseConstants.FromStatement} {q.IntoClause}", "innerQuery")} ";
                qb.JoinPart = null;
                qb.WherePart = null;
            }

            //set result field in SELECT statement
            if(total)
            {
                // A total selects only the single total result field under its property alias,
                // with no date or dimension columns.
                qb.SelectPart = $"{qb.SelectPart} {queryForExpressionProperties.TotalQueryResultField!.Value.QueryResult} " +
                                $"{ExpressionBuilder.Alias(queryForExpressionProperties.TotalQueryResultField.Value.PropertyAlias)}";
            }
            else
            {
                var resultFields = new List<string>();

                if(dateDimensionSql != null && dateGroup != null)
                {
                    // With a subquery alias, the date comes from that subquery's date column but
                    // keeps the standard result alias.
                    var dateDimensionAlias = dimensionSubQueryAlias is null
                        ? ExpressionBuilder.Alias(QueryConstants.DateDimensionQueryResultAlias)
                        : $"{QuoteIdentifier(dimensionSubQueryAlias)}.{QuoteIdentifier("date")} " +
                          $"{ExpressionBuilder.Alias(QueryConstants.DateDimensionQueryResultAlias)}";

                    resultFields.Add(dateDimensionAlias);
                }

                foreach(var a in queryForExpressionProperties.DimQb)
                {
                    // Time-varying items and non-attribute entries use the expression as it is;
                    // attribute entries get their dimension alias.
                    var resultField = isTimeVarying || a is {IsAttribute: false}
                        ? a.MeasureExpression
                        : $"{a.MeasureExpression} " +
                          $"{ExpressionBuilder.Alias(a.DimensionAlias)}";

                    // Empty expressions are skipped, and with a subquery alias each kept field is
                    // prefixed by the quoted alias.
                    if(resultField.Length > 0)
                    {
                        resultFields.Add(dimensionSubQueryAlias is null
                            ? (string)resultField
                            : (string)$"{QuoteIdentifier(dimensionSubQueryAlias)}.{resultField}");
                    }
                }

                // Result fields are joined with a bare comma after whatever SelectPart already
                // holds.
                qb.SelectPart = $"{qb.SelectPart} {string.Join(",", resultFields)}";

                if(queryForExpressionProperties.AdditionalDimensionFields.Count > 0)
                {
                    // Additional dimension fields are carried on the builder only when the
                    // expression builder produced some.
                    qb.AdditionalDimensionFields = queryForExpressionProperties.AdditionalDimensionFields;
                }
            }

            // The builder renders its parts into the final SQL text.
            return qb.ToString();
        }
    }
}
