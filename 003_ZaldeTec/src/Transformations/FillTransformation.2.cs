/*
 * Fills empty values in the target columns with the nearest non-empty value before or after them
 * in the row order. Rows are numbered by the OrderBy column, and blank or whitespace-only values
 * become NULL in fill_ copies. For each target column, a subquery from the handler is left-joined
 * to supply a neighbouring row's value. The result is built from CTEs: the input's own CTEs, then
 * the inner base query, then the numbered base query, which the final select reads.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class FillTransformation : BaseTransformation
{
    public FillTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var parameters = Context.Transformation.TransformationParams;
        var columns = Context.Transformation.TransformationParams.ColumnNames;

        // The CTE names come from the first target column with spaces replaced by underscores.
        // ColumnNames must not be empty, otherwise columns[0] throws.
        string baseQueryName = "fillBaseQueryForColumn_" + columns[0].Replace(" ", "_");
        string innerBaseQueryName = "fillInnerBaseQuery_" + columns[0].Replace(" ", "_");
        string vIdAlias = Context.DatabaseHandler.ExpressionBuilder.Field("vId");
        string fillSubqueryAlias = Context.DatabaseHandler.ExpressionBuilder.Field("fillSubquery");

        // One entry per field, in field order. Each entry records whether the field is a target
        // and the derived names of its fill column and subquery alias.
        var queryData = new List<(bool isActionColumn, string originalName, string fillName, string subQueryName)>();

        foreach (var field in Context.Fields)
        {
            bool isTargetColumn = columns.Contains(field.ColumnName);
            queryData.Add(
                (
                    isTargetColumn,
                    field.ColumnAlias ?? string.Empty,
                    "fill_" + field.ColumnAlias,
                    "fillSubquery_" + field.ColumnAlias
                )
            );
        }

        // First throws if no field has a ColumnName equal to OrderBy.
        var orderField = Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields
            .First(x => x.ColumnName == parameters.OrderBy).ColumnAlias!);
        string orderSide = parameters.SortType == ConfigSortType.desc ? "Desc" : "Asc";
        string sortIndexPart =
            $"{Sql.RowNumberOver}({Sql.OrderBy} {orderField} {orderSide}) {Sql.As} {vIdAlias}";
        // The value is cast to text and trimmed, and empty text becomes NULL, so blank cells count
        // as missing like real NULLs.
        string nullPart = String.Join(", ", queryData
            .Where(x => x.isActionColumn)
            .Select(x =>
                $"NULLIF(TRIM({Context.DatabaseHandler.ExpressionBuilder.CastToString(Context.DatabaseHandler.ExpressionBuilder.Field(x.originalName))}), '') {Sql.As} {Context.DatabaseHandler.ExpressionBuilder.Field(x.fillName)}")
        );

        // The input's CTEs are added before the new ones, so the inner base query can still
        // reference them.
        outputQuery.AddCtesFrom(inputQuery);

        outputQuery.AddCte(innerBaseQueryName, inputQuery.OuterQuery);

        // The base query keeps every input column and adds the row number vId and one fill_ column
        // per target.
        outputQuery.AddCte(baseQueryName,
            $"{Sql.Select} *, {sortIndexPart}, {nullPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.Field(innerBaseQueryName)}");

        var selectPart = String.Join(", ", queryData.Select(x =>
        {
            if (x.isActionColumn)
            {
                // A row's own non-empty value wins. Only a NULL is replaced by the joined
                // subquery's value.
                return
                    $"{Sql.Coalesce}({Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}.{Context.DatabaseHandler.ExpressionBuilder.Field(x.fillName)}, {Context.DatabaseHandler.ExpressionBuilder.Field(x.subQueryName)}.{Context.DatabaseHandler.ExpressionBuilder.Field(x.fillName)}) {Sql.As} {Context.DatabaseHandler.ExpressionBuilder.Field(x.originalName)}";
            }

            // Columns that are not targets are read unchanged from the base query.
            return $"{Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}.{Context.DatabaseHandler.ExpressionBuilder.Field(x.originalName)}";
        }));
        string selectJoin = $"{Sql.Select} {selectPart} {Sql.From} {Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}";


        char valueChange;
        string orderSign;
        // In lag mode the candidates have a smaller vId and are ordered descending, so the closest
        // earlier row comes first. Otherwise the candidates have a larger vId and are ordered
        // ascending. For example, if vId 3 is empty, lag looks at vId 2 and then 1, and lead looks
        // at 4 and then 5.
        if (parameters.TransformationMode == TransformationMode.lag)
        {
            orderSign = "Desc";
            valueChange = '<';
        }
        else
        {
            orderSign = "Asc";
            valueChange = '>';
        }

        var actionColumnData = queryData.Where(x => x.isActionColumn).ToList();
        string subQueryJoinConditions =
            $"{Sql.And} {vIdAlias} {valueChange} {Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}.{vIdAlias} {Sql.OrderBy} {vIdAlias} {orderSign}";
        var subQueriesLeftJoin = new List<string>(actionColumnData.Count);
        foreach (var data in actionColumnData)
        {
            // A candidate is joined only when the current row's fill value is NULL and the
            // candidate's is not NULL, which skips over other empty neighbours.
            string whereCondition =
                $"{Sql.Where} {Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}.{Context.DatabaseHandler.ExpressionBuilder.Field(data.fillName)} {Sql.IsNull} {Sql.And} {Context.DatabaseHandler.ExpressionBuilder.Field(data.fillName)} {Sql.IsNotNull} {subQueryJoinConditions}";
            string subQuery = Context.DatabaseHandler.GetSubQueryForTransformationFill(whereCondition, baseQueryName,
                fillSubqueryAlias, data);
            subQueriesLeftJoin.Add(subQuery);
        }

        // The final outer query is the select over the base query followed by one left join per
        // target column.
        outputQuery.OuterQuery = selectJoin + " " + string.Join(' ', subQueriesLeftJoin);
        return Task.FromResult(outputQuery);
    }
}
