/*
 * Removes duplicate rows by one chosen field. The outer query is wrapped so each row is numbered
 * within its group of equal values of that field, and only row number 1 of each group is kept. If
 * no field matches the transformation's column, the query passes through unchanged. The output
 * selects one column per context field, without the helper row-number column.
 */
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Transformations;

public sealed class UniqueTransformation : BaseTransformation
{
    public UniqueTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var fields = Context.Fields; 
        var transformation = Context.Transformation; 

        var field = fields.GetFieldByTransformationColumn(transformation);

        if(field == null)
        {
            return Task.FromResult(outputQuery);
        }       

        var selectArgs = new List<string>();

        foreach(var f in fields)
        {
            // Both branches yield the same text, because name equals alias in the first. Each
            // field is therefore selected under its alias.
            if(f.ColumnName == f.ColumnAlias)
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(f.ColumnName)}");
            }
            else
            {
                selectArgs.Add($"{Context.DatabaseHandler.ExpressionBuilder.Field(f.ColumnAlias)}");
            }          
        }

        outputQuery.OuterQuery = GetUniqueQuery(selectArgs, field, outputQuery.OuterQuery, transformation);

        return Task.FromResult(outputQuery);
    }

    private string GetUniqueQuery(List<string> selectArgs, DataSetFieldViewModel uniqueField, string query,
        DataSetTransformationViewModel transformation)
    {
        //кладем в селект ROW_NUMBER
        string field = Context.DatabaseHandler.ExpressionBuilder.Field(uniqueField.ColumnAlias);
        // The helper column name comes from ColumnName, while partitioning uses ColumnAlias. A
        // field with column name City gets a helper column named City_rwn.
        string rowNumberField = Context.DatabaseHandler.ExpressionBuilder.Field(uniqueField.ColumnName + "_rwn");
        // Rows are partitioned by the unique field and ordered by that same column, numbering each
        // group's rows 1, 2, 3 and so on.
        selectArgs.Add($" {SqlKeyword.RowNumberOver}(PARTITION BY {field} {SqlKeyword.OrderBy} {field}) {SqlKeyword.As} {rowNumberField}");
        string selectWithRwn = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);
           
        // selectWithRwn is built before this removal, so it keeps the helper column, while
        // selfSelect below does not.
        selectArgs.Remove(selectArgs.Last()); //heck - требуется селект без ранговой колонки, чтобы выводить наружу
            
        var rwnQuery = $"{selectWithRwn} {SqlKeyword.From} ({query}) {Context.DatabaseHandler.ExpressionBuilder.SubQueryAlias("rwnQuery")}";

        string alias = GetTransformInnerQueryAlias(transformation);

        string selfSelect = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        // The result has three levels: the incoming query, the numbering query aliased rwnQuery,
        // and an outer select under the transformation alias. The outer select keeps rows whose
        // helper column equals 1.
        return $"{selfSelect} {SqlKeyword.From} ({rwnQuery}) {Context.DatabaseHandler.ExpressionBuilder.SubQueryAlias(alias)} {SqlKeyword.Where} {Context.DatabaseHandler.ExpressionBuilder.Field(alias)}.{rowNumberField} = 1 ";
    }
}
