/*
 * Renames one column by wrapping the current outer query in a subquery and re-selecting every
 * field. The matched field is re-selected under the new name. The field's ColumnAlias is then
 * updated so that later transformations working on the same field list refer to the new header.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class RenameTransformation : BaseTransformation
{
    public RenameTransformation(BaseTransformationContext context) : base(context) { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        List<DataSetFieldViewModel> fields = Context.Fields;
        var handler = Context.DatabaseHandler;
        DataSetTransformationViewModel transformation = Context.Transformation;
        DataSetFieldViewModel? field = TransformationExtensions.GetFieldByTransformationColumn(fields, transformation);
        TransformParameters parameters = transformation.TransformationParams;
        
        // The new name is checked before the field lookup, so an invalid name throws even when no
        // field matches.
        handler.CheckHeaderRestrictionsAndThrow(parameters.NewName);
        
        if (field == null)
        {
            return Task.FromResult(outputQuery);
        }
        
        List<string> selectArgs = new List<string>();

        foreach (DataSetFieldViewModel currentField in fields)
        {
            // A field matches on either its ColumnName or its ColumnAlias, so several fields can
            // be renamed here. For alias Price and NewName Cost, the entry is Field(Price) AS
            // Field(Cost).
            selectArgs.Add(currentField.ColumnName == parameters.ColumnName || currentField.ColumnAlias == parameters.ColumnAlias
                ? $"{Context.DatabaseHandler.ExpressionBuilder.Field(currentField.ColumnAlias)} {Keywords.AS} {Context.DatabaseHandler.ExpressionBuilder.Field(parameters.NewName)}"
                : $"{Context.DatabaseHandler.ExpressionBuilder.Field(currentField.ColumnAlias)}");
        }
        
        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        string outerQueryAlias = GetTransformInnerQueryAlias(transformation);
            
        outputQuery.OuterQuery = $"{selectPart} {Keywords.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";
            
        //We are done here we only had to rename a column.
        field.ColumnAlias = parameters.NewName;
            
        return Task.FromResult(outputQuery);
    }
}
