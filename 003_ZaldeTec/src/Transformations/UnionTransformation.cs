/*
 * Appends a second data set's rows to the current transformation query as a SQL set operation.
 * ApplyTransformationAsync loads the target data set named in the transformation parameters. It
 * builds a query and field list for that set either through the default data warehouse or from a
 * direct File/DB query string, then suffixes those fields' column names with the context's union
 * counter. Each side is padded with null columns so both SELECTs line up, and the current outer
 * query and the union query are wrapped as GUID-aliased subqueries joined by the configured union
 * operator. In all mode the shared field list grows to the merged set; in coincidence mode it
 * keeps the current fields.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.Etl;
using ZaldeTec.ViewModels.DataSet;
using System.Linq.Expressions;
using System.Threading;
using TransformParameters = ZaldeTec.Database.Models.TransformParameters;

namespace ZaldeTec.Transformations;

public sealed class UnionTransformation(BaseTransformationContext context) : BaseTransformation(context)
{
    /// <summary>
    /// Returns the input builder itself with its OuterQuery replaced; when the target set fits
    /// neither branch, the union fields stay empty and the union side is a new, empty QueryBuilder.
    /// </summary>
    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        // The context must be a TransformationContextWithUnionJoin; otherwise the cast yields null
        // and the first member access throws.
        var transformationContext = this.Context as TransformationContextWithUnionJoin;

        var inpQueryBuilder = inputQuery.ToQueryBuilder();
        // SingleAsync throws when no data set, or more than one, has the target id; the includes
        // load the source, its parameters, the saved transformations and the fields used below.
        var unionDataSet = await transformationContext.DatabaseHandler.DatabaseContext.DataSets.Include(i => i.DataSource).ThenInclude(i => i.Parameters).Include(i => i.DataSetTransformations).Include(i => i.Fields).SingleAsync(s => s.Id == transformationContext.Transformation.TransformationParams.TargetDataSetId, cToken);
        QueryBuilder unionQueryBuilder = new QueryBuilder(transformationContext.DatabaseHandler);
        List<DataSetFieldViewModel> unionFields = new List<DataSetFieldViewModel>();
        // Non-direct sets of these categories are read through the default data warehouse; direct
        // File or DB sets go through their own handlers in the next branch.
        if (!unionDataSet.IsDirect && unionDataSet.DataSource.Category is DataSourceCategory.DB or DataSourceCategory.File or DataSourceCategory.API or DataSourceCategory.DWH)
        {
            var warehouseHandler = transformationContext.DatabaseHandler.DataHandlersService.GetDefaultDataWarehouse();
            unionQueryBuilder = await transformationContext.DatabaseHandler.ConstructDataWarehouseBaseQueryAsync(unionDataSet, cToken);
            // The result is fetched only to read its column list, so the union fields come from
            // the result rather than from the stored data set fields.
            var unionQueryResult = await warehouseHandler.GetDataWarehouseQueryResult(unionQueryBuilder, 1, true, cToken);
            unionFields = unionQueryResult.QueryData.ToEtlQueryResult().Fields.ToList();
            if (warehouseHandler is ClickhouseDataHandler)
            {
                // With a ClickHouse warehouse the result's last column is dropped so it never
                // enters the union field list.
                unionFields = unionFields.SkipLast(1).ToList();
            }
            // Rename transformations are layered on the union query only in all mode; this runs
            // before the suffixing below, so the renames use the unsuffixed column names.
            if (transformationContext.Transformation.TransformationParams.UnionMode == UnionMode.all)
            {
                unionQueryBuilder = await transformationContext.DatabaseHandler.ConstructQueryByTransformations(unionQueryBuilder, unionDataSet.DataSource, unionFields, this.CreateExternalRenameTransformations(unionFields), transformationContext.ConnectionString, false, cToken);
            }
        }
        else if (unionDataSet.IsDirect && (unionDataSet.DataSource.Category is DataSourceCategory.File or DataSourceCategory.DB))
        {
            // A direct set needs a stored QueryString parameter whose EtlTableId equals the data
            // set id; without one the union is skipped.
            var field = await transformationContext.DatabaseHandler.DatabaseContext.DataSetParameters.FirstOrDefaultAsync(f => f.Name == "QueryString" && f.EtlTableId == unionDataSet.Id, cToken);
            var queryString = field?.Value;
            var databaseHandler = transformationContext.DatabaseHandler.DataHandlersService.GetDatabaseHandler(unionDataSet, etl: true);
            var dataSourceHandler = transformationContext.DatabaseHandler.DataHandlersService.GetDataSourceHandler(unionDataSet, etl: true);
            if (queryString is not null)
            {
                var queryBuilder = new QueryBuilder(databaseHandler, queryString);
                var queryResult = await transformationContext.DatabaseHandler.QueryDataService.GetQueryResultAsync(unionDataSet, queryBuilder, 1, true, false, cToken);
                var etlQueryResult = queryResult.QueryData.ToEtlQueryResult();
                var fields = etlQueryResult.Fields.ToList();
                // The set's own saved transformations are replayed on the direct query; Enum.Parse
                // throws if a stored TransformType is not a DataSetTransformationType name.
                var transformations = unionDataSet.DataSetTransformations.Select(s => new DataSetTransformationViewModel() { SortOrder = s.SortOrder, HasError = s.HasError, TransformationType = Enum.Parse<DataSetTransformationType>(s.TransformType), TransformationParams = s.TransformationTyped }).ToList();
                // Built on a clone of the base builder, using the source-specific handler rather
                // than the context's handler.
                unionQueryBuilder = await dataSourceHandler.ConstructQueryByTransformations(queryBuilder.Clone(), unionDataSet.DataSource, fields, transformations, cToken: cToken);
                unionFields = fields;
                if (transformationContext.Transformation.TransformationParams.UnionMode == UnionMode.all)
                {
                    unionQueryBuilder = await transformationContext.DatabaseHandler.ConstructQueryByTransformations(unionQueryBuilder, unionDataSet.DataSource, fields, this.CreateExternalRenameTransformations(unionFields), transformationContext.ConnectionString, true, cToken);
                }
            }
            else
            {
                // With no query string the input query is returned untouched and the context
                // fields are not changed.
                return inpQueryBuilder;
            }
        }

        var unionColsExpr = new List<string>();
        var currentColsExpr = new List<string>();
        // Only ColumnName gets the suffix; ColumnAlias, which all matching below uses, stays as it
        // was. Example: with counter 2, column price becomes price_union_field_2.
        foreach (var field in unionFields) field.ColumnName = $"{field.ColumnName}_union_field_{transformationContext.UnionJoinCounter}"; // Наим. колонок могут совпадать в union запросе и основном, что создает путаницу, поэтому переименовываем их
        if (transformationContext.Transformation.TransformationParams.UnionMode == UnionMode.all)
        {
            // Merged list: union fields first, then current fields not already present, with
            // duplicates removed by the field type's equality.
            var unitedFields = unionFields.Union(transformationContext.Fields).ToList();
            foreach (var field in unitedFields)
            {
                // unionColsExpr is the SELECT over the current query and checks the current
                // fields; currentColsExpr is the SELECT over the union query and checks the union
                // fields. Example: current a:int, b:text and union a:int, c:date give a on both
                // sides, null as b on the union side and null as c on the current side.
                unionColsExpr.Add(transformationContext.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) is null ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}" : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
                currentColsExpr.Add(unionFields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) is null ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}" : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
            // Fields is cleared and refilled instead of reassigned, so every holder of this same
            // list sees the merged set.
            transformationContext.Fields.Clear();
            transformationContext.Fields.AddRange(unitedFields);

            var unionTypeExpr = Context.DatabaseHandler.ExpressionBuilder.GetUnionTransformation(transformationContext.Transformation.TransformationParams.UnionType);
            // The union builder's CTEs are copied into the input builder so the union subquery can
            // still reference them.
            inpQueryBuilder.AddCtesFrom(unionQueryBuilder);
            // Shape: SELECT merged aliases FROM (SELECT … FROM (current query) <union operator>
            // SELECT … FROM (union query)). Each subquery gets a fresh GUID alias so aliases do
            // not clash when unions are nested.
            inpQueryBuilder.OuterQuery = $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(unitedFields.Select(s => Context.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias).ToString()).ToList(), false)} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery($"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(unionColsExpr, false)} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(inpQueryBuilder.OuterQuery, Guid.NewGuid().ToString())} {unionTypeExpr} {Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(currentColsExpr, false)} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(unionQueryBuilder.OuterQuery, Guid.NewGuid().ToString())}", Guid.NewGuid().ToString())}";
        }
        else if (transformationContext.Transformation.TransformationParams.UnionMode == UnionMode.coincidence)
        {
            // Coincidence mode keeps the current field list; only union fields also in it, by the
            // field type's equality, can supply values.
            var intersectedFields = unionFields.Intersect(transformationContext.Fields).ToList();
            foreach (var field in transformationContext.Fields)
            {
                // Each current field finds itself in the current list, so the current side selects
                // every column as is.
                unionColsExpr.Add(transformationContext.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) is null ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}" : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
                // On the union side a current column is selected only when an intersected field
                // has the same alias and type; otherwise it becomes null under that alias.
                currentColsExpr.Add(intersectedFields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType == field.DataType) is null ? $"null as {Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}" : $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
            var unionTypeExpr = Context.DatabaseHandler.ExpressionBuilder.GetUnionTransformation(transformationContext.Transformation.TransformationParams.UnionType);
            inpQueryBuilder.AddCtesFrom(unionQueryBuilder);
            // Same wrapping as in all mode, except that the outer SELECT lists the unchanged
            // current fields.
            inpQueryBuilder.OuterQuery = $"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(transformationContext.Fields.Select(s => Context.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias).ToString()).ToList(), false)} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery($"{Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(unionColsExpr, false)} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(inpQueryBuilder.OuterQuery, Guid.NewGuid().ToString())} {unionTypeExpr} {Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(currentColsExpr, false)} {"FROM"} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(unionQueryBuilder.OuterQuery, Guid.NewGuid().ToString())}", Guid.NewGuid().ToString())}";
        }

        // In a union mode other than all or coincidence, the input query comes back with no union
        // applied.
        return inpQueryBuilder;
    }

    /// <summary>
    /// Builds one rename per union field whose alias is also a current alias but with a different
    /// data type; fields without such a clash produce nothing, so an empty list means no renames.
    /// </summary>
    private List<DataSetTransformationViewModel> CreateExternalRenameTransformations(List<DataSetFieldViewModel> unionFields)
    {
        var transformationContext = this.Context as TransformationContextWithUnionJoin;
        var transformations = new List<DataSetTransformationViewModel>();
        var index = 0;

        foreach (var field in unionFields)
        {
            if (transformationContext.Fields.FirstOrDefault(f => f.ColumnAlias == field.ColumnAlias && f.DataType != field.DataType) is null) continue;
            // NamingHelper derives the new name from the alias and all current aliases; a null
            // result becomes an empty NewName.
            var newName = NamingHelper.GetNameToCopy(field.ColumnAlias, [.. transformationContext.Fields.Select(s => s.ColumnAlias)]);
            var transformation = new DataSetTransformationViewModel()
            {
                TransformationType = DataSetTransformationType.rename,
                TransformationParams = new()
                {
                    ColumnName = field.ColumnName,
                    NewName = newName ?? string.Empty,
                    OldName = field.ColumnAlias
                },
                SortOrder = index,
            };
            transformations.Add(transformation);
            // SortOrder runs 0, 1, 2… in union field order, so the renames are ordered as the
            // fields are.
            index++;
        }

        return transformations;
    }
}
