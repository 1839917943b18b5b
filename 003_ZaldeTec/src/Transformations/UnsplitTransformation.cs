/*
 * Joins several columns into one string column. The chosen fields leave the shared field list, and
 * the remaining ones are selected by alias. A new column named by NewName concatenates the chosen
 * values, casting non-string ones to string and separating them with the configured delimiter. The
 * new field is added to the list as a string column. The query is then wrapped as a select over an
 * aliased subquery. A null or empty selection leaves the query untouched.
 */
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Transformations;

public sealed class UnsplitTransformation : BaseTransformation
{

    public UnsplitTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var fields = Context.Fields; 
        var transformation = Context.Transformation; 

        var transformationFields = fields.GetFieldsByTransformationColumns(transformation);

        if(transformationFields == null)
        {
            return Task.FromResult(outputQuery);
        }

        if(transformationFields.Count == 0)
        {
            return Task.FromResult(outputQuery);
        }

        // Removing these before building selectArgs keeps the joined columns from also appearing
        // one by one in the output.
        foreach(var f in transformationFields)
        {
            fields.Remove(f); //все поля из разбиваемой колонки выводим
        }

        var selectArgs = new List<string>();

        foreach(var f in fields)
        {
            selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(f.ColumnAlias)}");
        }
        
        SqlExpressionBuilder expressionBuilder = Context.DatabaseHandler.ExpressionBuilder;

        IEnumerable<string> concatFields = from s in transformationFields 
            select s.DataType != DataSetFieldDataType.String 
                ? expressionBuilder.CastToString((string)expressionBuilder.Field(s.ColumnAlias)).ToString() 
                : (string)expressionBuilder.Field(s.ColumnAlias);

        // Single quotes in the delimiter are doubled so it stays one SQL string literal, turning
        // it's into 'it''s'. A null delimiter gives two adjacent quotes.
        string delimiter = $"'{transformation.TransformationParams.Delimiter?.Replace("'", "''")}'";

        List<string> concatElements = new List<string>();

        // A delimiter follows every element. For fields A, B and C with a comma delimiter this
        // builds A, ',', B, ',', C, ','.
        foreach(string concat in concatFields)
        {
            concatElements.Add(concat);
            concatElements.Add(delimiter);
        }

        // The earlier return on an empty selection guarantees at least two elements here. Dropping
        // the trailing delimiter leaves A, ',', B, ',', C.
        concatElements.RemoveAt(concatElements.Count - 1);

        selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Concat(concatElements.ToArray())} {Context.DatabaseHandler.ExpressionBuilder.SelectElementAlias(transformation.TransformationParams.NewName)}");

        // The new field goes last, matching the position of the concatenation at the end of
        // selectArgs.
        fields.Add(new DataSetFieldViewModel(){ColumnName = transformation.TransformationParams.NewName, ColumnAlias = transformation.TransformationParams.NewName, DataType = DataSetFieldDataType.String,
            FieldType = DataSetFieldType.Column});

        var selectQueryPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        string alias = GetTransformInnerQueryAlias(transformation);

        outputQuery.OuterQuery = $"{selectQueryPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, alias)}";

        return Task.FromResult(outputQuery);
    }
}
