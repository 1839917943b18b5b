/*
 * Renames one dataset column by wrapping the input query in an outer SELECT. The matched column is
 * re-aliased to the new name and every other field passes through. The new alias is then recorded
 * on the field so later steps refer to it.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Преобразование переименование
/// </summary>
public sealed class RenameTransformation : BaseTransformation
{
    public RenameTransformation(BaseTransformationContext context) : base(context)
    { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var dbHandler = Context.DatabaseHandler;
        var transform = Context.Transformation;
        var field = fields.GetFieldByTransformationColumn(transform);
        var parameters = transform.TransformationParams;

        // The new name is checked against header restrictions before the field lookup, so a
        // disallowed name throws even when no field matches.
        dbHandler.CheckHeaderRestrictionsAndThrow([parameters.NewName]);

        if (field is null)
            return Task.FromResult(outputQuery);

        var selectArgs = new List<string>();
        foreach (var fld in fields)
        {
            // Every field whose ColumnName or ColumnAlias matches the parameters is aliased to
            // NewName, not only the field found above.
            if (fld.ColumnName == parameters.ColumnName || fld.ColumnAlias == parameters.ColumnAlias)
                selectArgs.Add(
                    $"{Context.DatabaseHandler.ExpressionBuilder.Field(fld.ColumnAlias)} {EvvivioSqlConstants.As} {Context.DatabaseHandler.ExpressionBuilder.Field(parameters.NewName)}");
            else
                selectArgs.Add(
                    $"{Context.DatabaseHandler.ExpressionBuilder.Field(fld.ColumnAlias)}");
        }

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        var outerQueryAlias = GetTransformInnerQueryAlias(transform);
        outputQuery.OuterQuery =
            $"{selectPart} {EvvivioSqlConstants.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";

        // This must run after the SELECT is built, because the SELECT reads the column from the
        // subquery by its old alias.
        field.ColumnAlias = parameters.NewName;

        return Task.FromResult(outputQuery);
    }
}
