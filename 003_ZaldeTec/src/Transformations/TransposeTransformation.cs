/*
 * Transposes a query's result, so that each input column becomes an output row and each input row
 * becomes an output column. The input query is run once to learn its column aliases and row count,
 * and the count is checked against a column limit. The SQL is then built as a chain of CTEs: the
 * input, a CastCte that numbers the rows and turns every value into a string, and a
 * SparseResultCte with one UNION ALL branch per column. A final grouped select folds that sparse
 * matrix into one row per input column.
 */
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public sealed class TransposeTransformation(QueryConstructionSettings queryConstructionSettings,
    TransformationContextWithKerberosFlow context) : BaseTransformation(context)
{
    private QueryConstructionSettings QueryConstructionSettings { get; set; } = queryConstructionSettings;

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        var customContext = Context as TransformationContextWithKerberosFlow;
        var result = inputQuery.ToQueryBuilder();
        var rowIndexColumnAlias = "rn__eb61f3";
        var columnIndexColumnAlias = "cn__eb61f3";
        // The setting is used when positive and is capped by the handler's limit when that is also
        // positive. For example, 500 and 1000 give 500, and 0 and 1000 give 1000. If neither is
        // positive, no limit is checked.
        var maxNumberOfColumns = QueryConstructionSettings.MaxNumberOfColumnsInQueryResult;
        if (maxNumberOfColumns <= 0)
        {
            maxNumberOfColumns = customContext.DatabaseHandler.MaxNumberOfColumns;
        }
        else if (customContext.DatabaseHandler.MaxNumberOfColumns > 0)
        {
            maxNumberOfColumns = Math.Min(maxNumberOfColumns, customContext.DatabaseHandler.MaxNumberOfColumns);
        }

        // The input is executed here only for its metadata and row count, because the number of
        // output columns must be known when the SQL is built.
        var queryResult = await customContext.DatabaseHandler.GetQueryResult(customContext.ConnectionString, result,
            null, false, kerberosFlow: customContext.KerberosFlow, cToken: cToken);
        var columns = queryResult.QueryData.FieldData.Select(data => data.ColumnAlias).ToArray();
        var maxRowIndex = queryResult.QueryData.QueryResult.Count;
        // Each input row becomes one output column, so the row count is what is compared with the
        // column limit.
        if (maxNumberOfColumns > 0 && maxRowIndex > maxNumberOfColumns)
        {
            throw new QueryConstructionException($"Too many columns. Maximum number of columns allowed: {maxNumberOfColumns}.");
        }

        var tempResult = new QueryBuilder(customContext.DatabaseHandler);
        var inputCteAlias = NamingHelper.GetCteAlias(result.ToString(), "InputCte");
        // CTEs are added in dependency order (input, cast, sparse), since each one selects from
        // the one before it.
        tempResult.AddCte(inputCteAlias, result);
        var transposedResult = new QueryBuilder(customContext.DatabaseHandler)
        {
            FromPart = Context.DatabaseHandler.ExpressionBuilder.Field(inputCteAlias)
        };
        // The ROW_NUMBER value is the row index r that the CASE expressions below test against.
        transposedResult.AddSelectElement(
            $"ROW_NUMBER() OVER({customContext.DatabaseHandler.DefaultOrderByPart})",
            rowIndexColumnAlias);
        var queryCollection = new List<QueryBuilder>();
        for (var i = 0; i < columns.Length; i++)
        {
            var type = queryResult.QueryData.FieldData[i].DataType;
            // A matching field in the context overrides the data type reported by the query
            // result.
            var field = customContext.Fields.FirstOrDefault(f => f.ColumnAlias == columns[i]);
            if (field != null)
            {
                type = field.DataType;
            }

            // Every column is turned into a string so the values can share columns in the UNION
            // ALL. Date and time types go through the handler's own string form rather than a
            // plain cast.
            if (type is DataSetFieldDataType.Date or DataSetFieldDataType.Time or DataSetFieldDataType.DateTime)
            {
                transposedResult.AddSelectElement(customContext.DatabaseHandler.GetDateTimeToStringRepresentation(type, columns[i]), columns[i]);
            }
            else
            {
                transposedResult.AddSelectElement(
                    customContext.DatabaseHandler.ExpressionBuilder.CastToString(
                        Context.DatabaseHandler.ExpressionBuilder.Field(columns[i]),
                        needAlias: false),
                    columns[i]);
            }
        }

        var castCteAlias = NamingHelper.GetCteAlias(transposedResult.ToString(), "CastCte");
        for (var i = 0; i < columns.Length; i++)
        {
            var qp = new QueryBuilder(customContext.DatabaseHandler)
            {
                FromPart = Context.DatabaseHandler.ExpressionBuilder.Field(castCteAlias)
            };

            // The 1-based column index is a constant in each branch and becomes the grouping key.
            qp.AddSelectElement((i + 1).ToString(), columnIndexColumnAlias);
            for (var r = 1; r <= maxRowIndex; r++)
            {
                // Each cell holds a value only on row r and is NULL otherwise. With 2 rows, the
                // branch for column 1 yields C1 filled on the first row and C2 filled on the
                // second.
                var matrixCell = $"CASE WHEN {Context.DatabaseHandler.ExpressionBuilder.Field(rowIndexColumnAlias)} = {r}" +
                    $" THEN {Context.DatabaseHandler.ExpressionBuilder.Field(castCteAlias)}.{Context.DatabaseHandler.ExpressionBuilder.Field(columns[i])}" +
                    " END";
                qp.AddSelectElement(matrixCell, "C" + r);
            }

            queryCollection.Add(qp);
        }

        tempResult.AddCte(castCteAlias, transposedResult);
        var q = new QueryBuilder(customContext.DatabaseHandler,
            string.Join("\nUNION ALL\n", queryCollection.Select(p => p.ToString())));
        var sparceResultCteAlias = NamingHelper.GetCteAlias(q.ToString(), "SparseResultCte");
        tempResult.AddCte(sparceResultCteAlias, q);
        tempResult.AddSelectElement(Context.DatabaseHandler.ExpressionBuilder.Field(columnIndexColumnAlias), columnIndexColumnAlias);
        for (var r = 1; r <= maxRowIndex; r++)
        {
            var cellIndex = Context.DatabaseHandler.ExpressionBuilder.Field("C" + r);
            // Each group has exactly one non-NULL value per Cr, so MAX picks it out. For example,
            // 2 rows and 3 columns give 3 output rows with Column1 and Column2.
            tempResult.AddSelectElement($"MAX({cellIndex}) AS {Context.DatabaseHandler.ExpressionBuilder.Field("Column" + r)}", null);
        }

        tempResult.FromPart = Context.DatabaseHandler.ExpressionBuilder.Field(sparceResultCteAlias);
        tempResult.GroupByPart = Context.DatabaseHandler.ExpressionBuilder.Field(columnIndexColumnAlias);
        // Ordering by the column index puts the output rows in the order of the input columns.
        tempResult.OrderByPart = $"{Context.DatabaseHandler.ExpressionBuilder.Field(columnIndexColumnAlias)} {customContext.DatabaseHandler.ExpressionBuilder.GetSortOrderPart(ConfigSortType.Asc)}";
        return tempResult;
    }
}
