/*
 * Rewrites a query so that each column named by a pack of type-change steps is cast through those
 * steps in order, then updates the fields' data types to match. Steps are grouped by column,
 * resolved to a field through the database handler and sorted by SortOrder. Each field then gets
 * either a chained cast expression or a plain reference in a new select list. That list wraps the
 * previous outer query as an aliased subquery, in a clone of the input builder. Field types are
 * written back only after the select list is built, because the casts start from each field's
 * current type.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.DataHandlers;
using ZaldeTec.Formulas;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Provides a transformation for changing data types in a pack of transformations.
/// </summary>
public sealed class ChangeTypePackTransformation : BasePackTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ChangeTypePackTransformation"/> class.
    /// </summary>
    /// <param name="context">The transformation context.</param>
    public ChangeTypePackTransformation(TransformationContextPackWithDataSource context)
        : base(context)
    {
    }

    /// <summary>
    /// Applies the transformation to the input query asynchronously.
    /// </summary>
    /// <param name="inputQuery">The input query.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>The query builder with the transformation applied.</returns>
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = Context as TransformationContextPackWithDataSource;
        var queryBuilder = inputQuery.ToQueryBuilder();

        // Each group holds every step aimed at one column name, so only the first step of a group
        // is used to find the field.
        var allColumnsWithChangedType = context!.Transformations
            .GroupBy(t => t.TransformationParams.ColumnName)
            .ToList();

        var fieldsForRevertedTransformations = new Dictionary<DataSetFieldViewModel, List<DataSetTransformationViewModel>>(allColumnsWithChangedType.Count);

        foreach (var group in allColumnsWithChangedType)
        {
            var transformation = group.First();
            var field = context.DatabaseHandler.GetFieldByTransformationColumn(Context.Fields, transformation);
            if (field is not null)
            {
                fieldsForRevertedTransformations.Add(field, group
                    .OrderBy(t => t.SortOrder)
                    .ToList());
            }
        }

        var selectArgs = new List<string>();

        foreach (var field in context.Fields)
        {
            if (fieldsForRevertedTransformations.TryGetValue(field, out var transformations))
            {
                var transformParamsList = transformations.Select(t => t.TransformationParams);
                // A step with no NewType casts to the field's current type. field.DataType is
                // still the pre-transformation type here, because this lazy sequence is consumed
                // inside GetCastedFieldSelectArgument before the write-back loop below runs.
                var typeChangingChain = transformParamsList.Select(p => (p.NewType ?? field.DataType, p.Culture, p.Pattern));
                var selectArg = GetCastedFieldSelectArgument(context.DatabaseHandler, field.ColumnAlias, field.DataType, typeChangingChain, context.DataSource);
                selectArgs.Add(selectArg);
            }
            else
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }
        }

        foreach (var (field, transformations) in fieldsForRevertedTransformations)
        {
            // Only the last step's NewType is written back. When it is null, the field keeps its
            // prior type even if earlier steps set one.
            var newFieldType = transformations.Last().TransformationParams.NewType;
            if (newFieldType.HasValue)
            {
                field.DataType = newFieldType.Value;
            }
        }

        var fromPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        var orderAlias = context.DatabaseHandler.GetTransformInnerQueryAlias(context.Transformations);

        var newQuery = queryBuilder.Clone();
        newQuery.OuterQuery = $"{fromPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(queryBuilder.OuterQuery, orderAlias)}";

        return Task.FromResult(newQuery);
    }

    private string GetCastedFieldSelectArgument(AbstractDatabaseHandler databaseHandler, string columnName,
        DataSetFieldDataType oldType,
        IEnumerable<(DataSetFieldDataType, string?, string?)> typeChangingChain, DataSource? dataSource)
    {
        var field = (string)Context.DatabaseHandler.ExpressionBuilder.Field(columnName);
        // Each cast wraps the previous expression and uses the previous step's target as its
        // source type. A chain of type A then type B on a column of type S yields cast(cast(col, S
        // to A), A to B).
        foreach (var (newType, culture, pattern) in typeChangingChain)
        {
            field = databaseHandler.GetCastedStatementRepresentation(field, newType, oldType, dataSource, culture, pattern);
            oldType = newType;
        }

        return databaseHandler.ExpressionBuilder.GetStatementWithAliasSelectField(field, columnName);
    }
}
