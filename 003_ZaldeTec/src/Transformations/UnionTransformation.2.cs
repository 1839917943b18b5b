/*
 * Extends the current query with rows from a second data set, chosen by the transformation's
 * TargetDataSetId. The target data set is first turned into its own query: either a warehouse
 * query, or its stored QueryString with its stored transformations applied. Its field list is read
 * from a sample result. The two queries are then combined with the dialect's union keyword. In
 * "all" mode the column list is the union of both sides' fields. In "coincidence" mode it is the
 * current fields only, and the other side contributes just the matching columns.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.DataHandlers.SqlExtension;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class UnionTransformation : BaseTransformation
{
    public UnionTransformation(BaseTransformationContext context) : base(context)
    {
    }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        // The context must be a TransformationContextWithUnionJoin; any other type yields null
        // here, and the first member access below throws.
        var context = (Context as TransformationContextWithUnionJoin)!;

        var query = inputQuery.ToQueryBuilder();

        // SingleAsync throws if no data set, or more than one, has the target id. The includes
        // load the source parameters, stored transformations and fields used below.
        var unionDataSet = await context.DatabaseHandler.DatabaseContext.DataSets
            .Include(i => i.DataSource).ThenInclude(i => i.Parameters)
            .Include(i => i.DataSetTransformations)
            .Include(i => i.Fields)
            .SingleAsync(s => s.Id == context.Transformation.TransformationParams.TargetDataSetId, cToken);

        var joinQuery = new QueryBuilder(context.DatabaseHandler);
        var unionFields = new List<DataSetFieldViewModel>();

        // Non-direct data sets from these source categories are read through the default data
        // warehouse; direct File or Database data sets are read from their stored QueryString. If
        // neither case holds, unionFields stays empty and joinQuery stays a fresh builder.
        var isDirectFlow = !unionDataSet.IsDirect && unionDataSet.DataSource.Category is 
            DataSourceCategory.File or DataSourceCategory.AmoCRM or DataSourceCategory.OzonSeller or DataSourceCategory.YandexMarket;
        var isDirect = unionDataSet.IsDirect && unionDataSet.DataSource.Category is DataSourceCategory.File or DataSourceCategory.Database; 
        
        if (isDirectFlow)
        {
            var dataWarehouse = context.DatabaseHandler.DataHandlersService.GetDefaultDataWarehouse();
            joinQuery = await context.DatabaseHandler.ConstructDataWarehouseBaseQueryAsync(unionDataSet, cToken);

            // This result is used here only for its field list.
            var dataSetResult = await dataWarehouse.GetDataWarehouseQueryResult(joinQuery, 1, true, cToken);
            unionFields = dataSetResult.QueryData.ToEtlQueryResult().Fields.ToList();

            // With a ClickhouseDataHandler warehouse, the last field of the result is dropped from
            // the union fields.
            if (dataWarehouse is ClickhouseDataHandler)
                unionFields = unionFields.SkipLast(1).ToList();
            
            if (context.Transformation.TransformationParams.UnionMode == UnionMode.all)
            {
                // Union fields whose alias clashes with a current field of a different type get
                // rename transformations, so the union step below does not treat them as the same
                // column.
                joinQuery = await context.DatabaseHandler.ConstructQueryByTransformations(joinQuery, unionDataSet.DataSource, unionFields,
                    GetRenameTransformations(), context.ConnectionString, false, cToken);
            }
        }
        else if (isDirect)
        {
            var dbSetParameter = await context.DatabaseHandler.DatabaseContext.DataSetParameters
                .FirstOrDefaultAsync(f => f.Name == "QueryString" && f.EtlTableId == unionDataSet.Id, cToken);

            string? query1 = dbSetParameter?.Value;
            var sourceClient = context.DatabaseHandler.DataHandlersService.GetDataSourceHandler(context.DataSource.DataSourceType);
            
            if (query1 != null)
            {
                var result = await context.DatabaseHandler.QueryDataService.GetQueryResultAsync(unionDataSet,
                    new QueryBuilder(context.DatabaseHandler, query1), 1, true, cToken: cToken);

                var etlQueryResult = result.QueryData.ToEtlQueryResult();
                unionFields = etlQueryResult.Fields.ToList();
                // The union data set's stored transformations are replayed on its raw query;
                // Enum.Parse throws if a stored TransformType is not a DataSetTransformationType
                // name.
                var fls = unionDataSet.DataSetTransformations.Select(s => new DataSetTransformationViewModel
                {
                    SortOrder = s.SortOrder,
                    HasError = s.HasError,
                    TransformationType = Enum.Parse<DataSetTransformationType>(s.TransformType),
                    TransformationParams = s.TransformationTyped
                }).ToList();
                
                joinQuery = await sourceClient.ConstructQueryByTransformations(new QueryBuilder((context.DatabaseHandler), query1),
                    context.DataSource, unionFields, fls, null, true, cToken);
                
                if (context.Transformation.TransformationParams.UnionMode == UnionMode.all)
                {
                    joinQuery = await context.DatabaseHandler.ConstructQueryByTransformations(joinQuery,
                        unionDataSet.DataSource, unionFields, GetRenameTransformations(), context.ConnectionString, true, cToken);
                }
            }
            else
            {
                // Without a QueryString parameter the input query is returned unchanged, and
                // context.Fields is left as it was.
                return query;
            }
        }
        
        /* Rename from Joining it does with its postfix */
        foreach (var field in unionFields)
        {
            // Only ColumnName gets the suffix, while the matching below uses ColumnAlias and
            // DataType. For example, "Price" with counter 2 becomes "Price_union_field_2". The
            // renames from GetRenameTransformations were built before this loop, so they hold the
            // unsuffixed names.
            field.ColumnName = $"{field.ColumnName}_union_field_{context.UnionJoinCounter}";
        }

        if (context.Transformation.TransformationParams.UnionMode == UnionMode.all)
        {
            var union = unionFields.Union(context.Fields).ToList();
            var left = new List<string>();
            var right = new List<string>();
            
            foreach (var field in union)
            {
                // Both sides get one entry per union field, in the same order, so the two SELECT
                // lists line up by position. A side that lacks a field with the same alias and
                // type emits "null as" that alias instead.
                left.Add(context.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) == null
                    ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}"
                    : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
                
                right.Add(unionFields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) == null
                    ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}"
                    : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }

            // context.Fields is replaced only after left and right are built, because both lists
            // read the old field set.
            context.Fields.Clear();
            context.Fields.AddRange(union);

            var unionWord = Context.DatabaseHandler.ExpressionBuilder.GetUnionTransformation(context.Transformation.TransformationParams.UnionType);
            
            // Only joinQuery's OuterQuery text is nested below, so its CTEs are added to query
            // separately. Each SubQuery gets a new Guid alias so the nested subqueries never share
            // a name.
            query.AddCtesFrom(joinQuery);
            query.OuterQuery = $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(union.Select(s => s.ColumnAlias).ToList(), false)} " +
                               $"FROM {Context.DatabaseHandler.ExpressionBuilder.SubQuery($"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(left, false)} " +
                                                                                                 $"FROM {Context.DatabaseHandler.ExpressionBuilder.SubQuery(query.OuterQuery , Guid.NewGuid().ToString())} {unionWord} " +
                                                                                                 $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(right, false)} FROM " +
                                                                                                 $"{Context.DatabaseHandler.ExpressionBuilder.SubQuery(joinQuery.OuterQuery, Guid.NewGuid().ToString())}",
                                   Guid.NewGuid().ToString())}";
        }
        else if (context.Transformation.TransformationParams.UnionMode == UnionMode.coincidence)
        {
            var intersect = unionFields.Intersect(context.Fields).ToList();
            var left = new List<string>();
            var right = new List<string>();
            foreach (var field in context.Fields)
            {
                // The column list here is context.Fields itself, so the left side lists every
                // current field as is. The right side emits a column only when the intersection
                // holds that alias with the same type, and emits null otherwise.
                left.Add(context.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) == null
                    ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}"
                    : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}"); 
                
                right.Add(intersect.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) == null
                    ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}"
                    : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
            
            var unionWord = Context.DatabaseHandler.ExpressionBuilder.GetUnionTransformation(context.Transformation.TransformationParams.UnionType);
            
            query.AddCtesFrom(joinQuery);
            // context.Fields is not changed in this mode, so the result keeps the input's columns.
            query.OuterQuery = $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(context.Fields.Select(s => s.ColumnAlias).ToList(), false)} " +
                               $"FROM {Context.DatabaseHandler.ExpressionBuilder.SubQuery($"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(left, false)} " +
                                                                            $"FROM {Context.DatabaseHandler.ExpressionBuilder.SubQuery(query.OuterQuery, Guid.NewGuid().ToString())} {unionWord} " +
                                                                            $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(right, false)} FROM " +
                                                                            $"{Context.DatabaseHandler.ExpressionBuilder.SubQuery(joinQuery.OuterQuery, Guid.NewGuid().ToString())}",
                                   Guid.NewGuid().ToString())}";
        }

        return query;

        // This local function reads unionFields and context.Fields as they are when it is called,
        // so it must run after unionFields is loaded.
        List<DataSetTransformationViewModel> GetRenameTransformations()
        {
            var renames = new List<DataSetTransformationViewModel>();
            var sortOrder = 0;

            foreach (var field in unionFields)
            {
                // A union field is renamed only if a current field has the same alias with a
                // different type; a same-type match or a missing alias is skipped.
                if (context.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType != field.DataType) == null)
                    continue;

                // The new name is derived by NamingHelper from the current aliases. A null result
                // becomes an empty NewName.
                var newName = NamingHelper.GetNameToCopy(field.ColumnAlias, context.Fields.Select(s => s.ColumnAlias).ToArray());
                renames.Add(new DataSetTransformationViewModel
                {
                    TransformationType = DataSetTransformationType.rename,
                    TransformationParams = new TransformParameters
                    {
                        ColumnName = field.ColumnName,
                        NewName = newName ?? "",
                        OldName = field.ColumnAlias
                    },
                    SortOrder = sortOrder
                });
                // SortOrder counts only the renames that were added. For example, clashes on
                // "Amount" and "Date" produce renames with orders 0 and 1.
                sortOrder++;
            }

            return renames;
        }
    }
}
