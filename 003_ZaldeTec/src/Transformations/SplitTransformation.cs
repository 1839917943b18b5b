/*
 * Splits one column into Count new string columns on a delimiter. The source field is removed from
 * the shared field list, and the remaining fields are re-selected from a subquery of the incoming
 * outer query. A handler-built expression is then added for each piece. The new fields are
 * appended to Context.Fields, so later transformations see them in place of the original.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class SplitTransformation : BaseTransformation
{
    public SplitTransformation(BaseTransformationContext context) : base(context) { }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        List<DataSetFieldViewModel> fields = Context.Fields;
        DataSetTransformationViewModel transformation = Context.Transformation;
        DataSetFieldViewModel? fieldToSplit = TransformationExtensions.GetFieldByTransformationColumn(fields, transformation);
        
        // This removes the field from the shared list, so the original column is dropped from both
        // the output and every later step.
        fields.Remove(fieldToSplit);
        
        List<string> argList = fields.Select(field => $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias)}").ToList();

        // Pieces are numbered from 1. Splitting Address with Count 2 adds "Address (1)" and
        // "Address (2)" at the end of the column list.
        for (int i = 1; i <= transformation.TransformationParams.Count; i++)
        {
            DataSetFieldViewModel newField = new DataSetFieldViewModel()
            {
                    ColumnName = $"{fieldToSplit.ColumnName} ({i})",
                    ColumnAlias = $"{fieldToSplit.ColumnAlias} ({i})",
                    DataType = DataSetFieldDataType.String,
                    FieldType = DataSetFieldType.Column
            };

            string sqlInstruction = Context.DatabaseHandler.SplitNewColumn(transformation.TransformationParams.Delimiter, fieldToSplit.ColumnAlias, newField.ColumnAlias, i);
                
            argList.Add(sqlInstruction);
                
            // Adding each new field to the context list keeps the field list in step with the new
            // SELECT.
            fields.Add(newField);
        }
        
        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(argList);
        string outerQueryAlias = GetTransformInnerQueryAlias(transformation);
            
        //we add our changes
        outputQuery.OuterQuery = $"{selectPart} FROM {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";
            
        return Task.FromResult(outputQuery);
    }
}
