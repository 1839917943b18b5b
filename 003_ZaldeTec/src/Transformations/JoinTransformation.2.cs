/*
 * Adds a join step to a query pipeline by wrapping the incoming query and a query for a second
 * data set as subqueries "query_from" and "query_join" joined on one column pair. The second data
 * set's query is built either from its stored SQL text, when it is direct and lives on MS SQL or
 * PostgreSQL, or from the default data warehouse when it is not direct. Joined columns whose alias
 * clashes with an existing field are renamed first, and the context's field list is then replaced
 * by the combined fields so later steps see the joined columns.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Databases;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Converters.Runtime;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Gap;
using ZaldeTec.Models.Gap.S3;
using ZaldeTec.Services.Notifications.Transport;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.Gap;

namespace ZaldeTec.Transformations;

public sealed class JoinTransformation : BaseTransformation
{
    public JoinTransformation(TransformationContextWithUnionJoin context) : base(context)
    {
    }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        // The constructor only accepts TransformationContextWithUnionJoin, so this cast holds for
        // instances built through it.
        var context = Context as TransformationContextWithUnionJoin;

        var resultQuery = inputQuery.ToQueryBuilder();

        // SingleAsync throws if no data set, or more than one, has the target id; the included
        // transformations and fields are read further down.
        var joinDataSet = await context.DatabaseHandler.DatabaseContext.DataSets
            .Include(i => i.DataSource)
            .ThenInclude(i => i.Parameters)
            .Include(i => i.DataSetTransformations)
            .Include(i => i.Fields)
            .SingleAsync(s => s.Id == context.Transformation.TransformationParams.TargetDataSetId, cToken);
        var joinQuery = new QueryBuilder(context.DatabaseHandler);
        var joinedFields = new List<DataSetFieldViewModel>();
        // Starts as the target alias, falling back to the target column name;
        // GetRenameTransformations replaces it when the join column itself gets renamed, so the ON
        // clause uses the new name.
        var joinedColumnAlias = context.Transformation.TransformationParams.TargetDataColumnAlias ?? context.Transformation.TransformationParams.TargetDataColumnName;

        // Reads the captured joinedFields when called, so it must run after joinedFields is
        // reassigned in a branch below. Each joined field whose alias already exists in the
        // context gets one rename step, with SortOrder counting up from 0 across those steps only.
        List<DataSetTransformationViewModel> GetRenameTransformations()
        {
            var sortOrder = 0;
            var renameTransformations = new List<DataSetTransformationViewModel>();
            foreach (var field in joinedFields)
            {
                if (context.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias) != null)
                {
                    var newName = NamingHelper.GetNameToCopy(field.ColumnAlias, context.Fields.Select(s => s.ColumnAlias).ToArray());
                    var renameTransformation = new DataSetTransformationViewModel
                    {
                        TransformationType = DataSetTransformationType.rename,
                        TransformationParams = new TransformParameters
                        {
                            ColumnName = field.ColumnName,
                            NewName = newName,
                            OldName = field.ColumnAlias
                        },
                        SortOrder = sortOrder
                    };

                    // For Excel, CSV and JSON sources only a match on the target alias marks the
                    // join column; other sources also accept a match on the target column name.
                    if (context.DataSource.Category is DataSourceCategory.Excel or DataSourceCategory.Csv or DataSourceCategory.Json)
                    {
                        if (context.Transformation.TransformationParams.TargetDataColumnAlias == field.ColumnAlias)
                        {
                            joinedColumnAlias = newName;
                        }
                    }
                    else if (context.Transformation.TransformationParams.TargetDataColumnAlias == field.ColumnAlias ||
                             context.Transformation.TransformationParams.TargetDataColumnName == field.ColumnAlias)
                    {
                        joinedColumnAlias = newName;
                    }

                    renameTransformations.Add(renameTransformation);
                    sortOrder++;
                }
            }

            return renameTransformations;
        }

        if (joinDataSet.IsDirect && joinDataSet.DataSource.Category is DataSourceCategory.MsSql or DataSourceCategory.Postgre)
        {

            // FirstAsync throws if the data set has no QueryString parameter; its value is the SQL
            // text of the joined table.
            var queryParam = await context.DatabaseHandler.DatabaseContext.DataSetParameters
                .FirstAsync(f => f.Name == "QueryString" && f.EtlTableId == joinDataSet.Id, cToken);
            var joinTableExpression = queryParam.Value;

            var dataHandler = context.DatabaseHandler.DataHandlersService.GetDataSourceHandler(context.DataSource.DataSourceType);
            // Fetches a single row without data-set limits, only to get the column metadata used
            // as tableFields.
            var tableQueryResult = (await context.DatabaseHandler.QueryDataService.GetQueryResultAsync(joinDataSet,
                new QueryBuilder(context.DatabaseHandler, joinTableExpression), 1, countRows: true, useDataSetLimits: false,
                cToken: cToken)).QueryData.ToEtlQueryResult();
            var tableFields = tableQueryResult.Fields.ToList();
            var tableTransformations = joinDataSet.DataSetTransformations.Select(s => new DataSetTransformationViewModel
            {
                SortOrder = s.SortOrder,
                HasError = s.HasError,
                TransformationType = Enum.Parse<DataSetTransformationType>(s.TransformType),
                TransformationParams = s.TransformationTyped
            }).ToList();

            // Applies the joined data set's own saved transformations, adding aggregates where
            // needed.
            joinQuery = await dataHandler.ConstructQueryByTransformations(new(context.DatabaseHandler, joinTableExpression), context.DataSource,
                tableFields, tableTransformations, addNecessaryAggregates: true, cToken: cToken);

            joinedFields = tableFields;
            // Applies the rename steps on top of the query from the previous step, with no
            // aggregates added this time.
            joinQuery = await context.DatabaseHandler.ConstructQueryByTransformations(joinQuery, joinDataSet.DataSource,
                tableFields, GetRenameTransformations(), context.ConnectionString, addNecessaryAggregates: false, cToken: cToken);
        }
        else if (!joinDataSet.IsDirect)
        {
            var dwh = context.DatabaseHandler.DataHandlersService.GetDefaultDataWarehouse();
            var dwhConnectionString = dwh.GetDataWarehouseConnectionString();

            joinQuery = await dwh.ConstructDataWarehouseBaseQueryAsync(joinDataSet, cToken: cToken);

            var dataWarehouseQueryResult = (await dwh.GetDataWarehouseQueryResult(joinQuery, 1, true, cToken: cToken));

            // Drops warehouse columns whose alias is not among the data set's defined fields.
            var dataWarehouseFields = dataWarehouseQueryResult.QueryData.ToEtlQueryResult().Fields.Where(w => joinDataSet.Fields.Any(a => a.ColumnAlias == w.ColumnAlias)).ToList();
            joinedFields = dataWarehouseFields;
            
            joinQuery = await dwh.ConstructQueryByTransformations(joinQuery, joinDataSet.DataSource,
                dataWarehouseFields, GetRenameTransformations(), dwhConnectionString, addNecessaryAggregates: false, cToken: cToken);
        }

        // Appends the union/join counter so column names stay distinct across repeated joins, e.g.
        // "amount" with counter 2 becomes "amount_joined_field_2". This runs after the rename
        // steps were built, since those carry the unsuffixed ColumnName.
        foreach(var field in joinedFields)
        {
            field.ColumnName = $"{field.ColumnName}_joined_field_{context.UnionJoinCounter}";
        }

        // Existing fields come first, followed by the joined ones, which sets the SELECT column
        // order.
        var fields = context.Fields.Union(joinedFields).ToList();

        var sqlSelectFields = new List<string>();
        foreach (var field in fields)
        {
            // Joined columns are qualified with the "query_join" subquery and re-aliased; all
            // other columns stay unqualified.
            if (joinedFields.Contains(field))
            {
                sqlSelectFields.Add($"\"query_join\".{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)} AS {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
            else
            {
                sqlSelectFields.Add(Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias));
            }
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(sqlSelectFields);

        var colAlias = context.Transformation.TransformationParams.ColumnName;
        // The left-hand field is found by ColumnName, while the ON expression below uses the
        // ColumnAlias parameter.
        var fieldFrom = fields.FirstOrDefault(w => w.ColumnName == colAlias) ??
                                throw new InvalidOperationException($"Cannot apply operation the split column transformation to missing field '{colAlias}'");

        // First throws if the joined data set has no field with the target id; its DataType
        // decides the casts below.
        var sourceField = joinDataSet.Fields.First(f => f.Id == context.Transformation.TransformationParams.TargetDataColumnSetId);

        var fromColExpression = $"\"query_from\".{Context.DatabaseHandler.ExpressionBuilder.Field(context.Transformation.TransformationParams.ColumnAlias)}";
        var joinColExpression = $"\"query_join\".{Context.DatabaseHandler.ExpressionBuilder.Field(joinedColumnAlias)}";

        // If exactly one side is text, the other side is cast to string; if both are non-text but
        // differ, both are cast; if the types match, nothing is cast.
        if (fieldFrom.DataType != DataSetFieldDataType.text && sourceField.DataType == DataSetFieldDataType.text)
        {
            fromColExpression = Context.DatabaseHandler.ExpressionBuilder.CastToString(fromColExpression);
        }
        else if (fieldFrom.DataType == DataSetFieldDataType.text && sourceField.DataType != DataSetFieldDataType.text)
        {
            joinColExpression = Context.DatabaseHandler.ExpressionBuilder.CastToString(joinColExpression);
        }
        else if (fieldFrom.DataType != DataSetFieldDataType.text && sourceField.DataType != DataSetFieldDataType.text)
        {
            if (fieldFrom.DataType != sourceField.DataType)
            {
                fromColExpression = Context.DatabaseHandler.ExpressionBuilder.CastToString(fromColExpression);
                joinColExpression = Context.DatabaseHandler.ExpressionBuilder.CastToString(joinColExpression);
            }
        }

        // Copies the join query's CTEs into the result so that its inner SQL can still refer to
        // them once it is embedded as a subquery.
        resultQuery.AddCtesFrom(joinQuery);
        // The join keyword comes from the JoinType enum's description, or its name when there is
        // none.
        resultQuery.OuterQuery = $"{selectPart} FROM ({resultQuery.OuterQuery}) {Context.DatabaseHandler.ExpressionBuilder.Alias("query_from")} {context.Transformation.TransformationParams.JoinType.GetEnumDescriptionOrName()}  JOIN " +
                                 $" ({joinQuery.OuterQuery}) {Context.DatabaseHandler.ExpressionBuilder.Alias("query_join")} ON {fromColExpression} = {joinColExpression}";

        // fields was materialised by ToList, so clearing context.Fields does not empty it; the
        // list is refilled in place.
        context.Fields.Clear();
        context.Fields.AddRange(fields);

        return resultQuery;
    }
}
