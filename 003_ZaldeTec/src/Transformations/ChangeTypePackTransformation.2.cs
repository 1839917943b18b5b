/*
 * Changes the data type of several columns in one step by applying a pack of change-type
 * transformations. The transformations are grouped by column name, each group is matched to a
 * field, and each group is sorted by SortOrder. Each matched field gets a chain of nested casts,
 * and every other field is passed through unchanged. The incoming outer query is wrapped as a
 * subquery. After the select list is built, each matched field's DataType is set to the type of
 * its last step, so later transformations see the new type.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class ChangeTypePackTransformation : BasePackTransformation
{
    public ChangeTypePackTransformation(TransformationContextPackWithDataSource context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = (Context as TransformationContextPackWithDataSource)!;

        var outputQuery = inputQuery.ToQueryBuilder();

        // A column that is the target of several transformations produces one group, so its casts
        // can be chained instead of being applied separately.
        var transformationsForAField = context.Transformations
            .GroupBy(transform =>
                transform.TransformationParams.ColumnName
            ).ToList();

        var transformationsDictionary =
            new Dictionary<DataSetFieldViewModel, List<DataSetTransformationViewModel>>(
                transformationsForAField.Count);

        foreach (var transformation in transformationsForAField)
        {
            // Only the first transformation of a group is used to find the field, because every
            // member of the group has the same ColumnName.
            var transform = transformation.First();
            var field = context.DatabaseHandler.GetFieldByTransformationColumn(Context.Fields, transform);
            // A group that matches no field is skipped and its column is not cast. Dictionary.Add
            // throws if two groups resolve to the same field.
            if (field != null)
                transformationsDictionary.Add(field, transformation.OrderBy(t => t.SortOrder).ToList());
        }

        var userFieldsToSelect = new List<string>();

        foreach (var field in context.Fields)
            if (transformationsDictionary.TryGetValue(field, out var transformations))
            {
                // A step with no NewType keeps field.DataType. That is still the original type
                // here, because fields are updated only after the loop.
                var typeChangingChain = transformations
                    .Select(t => t.TransformationParams)
                    .Select(p => (p.NewType ?? field.DataType, p.Culture, p.Pattern));

                var selectArgument = GetCastedFieldSelectArgument(context.DatabaseHandler,
                    field.ColumnAlias, field.DataType, typeChangingChain, context.DataSource);
                userFieldsToSelect.Add(selectArgument);
            }
            else
            {
                userFieldsToSelect.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}");
            }

        // This runs after every select argument is built, so each cast chain started from the
        // field's type before the pack.
        foreach (var (field, transformation) in transformationsDictionary)
            field.DataType = transformation.Last().TransformationParams.NewType ?? field.DataType;

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(userFieldsToSelect);

        string transformationQueryAlias = context.DatabaseHandler.GetTransformInnerQueryAlias(context.Transformations);

        string query = $@"{selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformationQueryAlias)}";

        QueryBuilder result = outputQuery.Clone();
        result.OuterQuery = query;
        return Task.FromResult(result);
    }

    private string GetCastedFieldSelectArgument(
        DataHandlers.AbstractDatabaseHandler databaseHandler,
        string columnName,
        DataSetFieldDataType oldType,
        IEnumerable<(DataSetFieldDataType type, string culture, string pattern)> typeChangingChain,
        Models.DataSource dataSource)
    {
        var statement = Context.DatabaseHandler.ExpressionBuilder.Field(columnName).ToString();

        var args = typeChangingChain;
        // Each step wraps the previous expression and casts from the previous step's type. For
        // example, a chain String→Int→Decimal makes the first cast String→Int and the second cast
        // Int→Decimal on top of it.
        foreach (var (type, culture, pattern) in args)
        {
            statement = databaseHandler.GetCastedStatementRepresentation(statement, type, oldType, dataSource, culture, pattern);
            oldType = type;
        }

        // The cast expression is aliased back to the original column name, so outer queries still
        // see the same column.
        return databaseHandler.ExpressionBuilder.GetStatementWithAliasSelectField(statement, columnName);
    }
}
