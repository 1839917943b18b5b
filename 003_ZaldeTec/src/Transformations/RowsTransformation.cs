/*
 * Keeps or deletes a number of rows from the top or bottom of the current result. It first wraps
 * the outer query in a subquery that re-selects every field. Next, a COUNT query is derived from
 * that wrapped query when a total is needed. Finally it expresses the chosen rows as a limit and
 * offset on the output query. The context must be the Kerberos-flow subtype, because the row count
 * is read from the database with its connection string and flow.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.Exceptions.Concrete.Etl;

namespace ZaldeTec.Transformations;

public sealed class RowsTransformation : BaseTransformation
{
    public RowsTransformation(BaseTransformationContext context) : base(context) { }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
        CancellationToken cToken = default)
    {
        TransformationContextWithKerberosFlow context = Context as TransformationContextWithKerberosFlow;

        QueryBuilder outputQuery = inputQuery.ToQueryBuilder();
        List<string> selectArgs = context.Fields.Select(s => $"{Context.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias)}").ToList();
        string selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs);
        string outerQueryAlias = GetTransformInnerQueryAlias(context.Transformation);
            
        outputQuery.OuterQuery = $"{selectPart} {Keywords.FROM} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";
            
        int? limit = null;
        int? offset = null;

        // The clone is taken before the limit and offset are added, so the count covers every row
        // of the wrapped query.
        QueryBuilder countQuery = outputQuery.Clone();

        countQuery.OuterQuery = "SELECT COUNT(*) FROM (" + countQuery.OuterQuery + ") AS \"countQuery\"";
            
        // Delete mode turns into keep-the-rest. With 100 rows and Count 10, deleting the top gives
        // offset 10 and limit 90, which keeps rows 11 to 100. Deleting the bottom gives limit 90
        // with no offset, which keeps rows 1 to 90.
        if (context.Transformation.TransformationParams.TransformationMode == TransformationMode.delete)
        {
            if (context.Transformation.TransformationParams.TransformationDirection == TransformationDirection.top)
            {
                offset = context.Transformation.TransformationParams.Count;
            }

            int countResult = int.Parse((await context.DatabaseHandler.GetQueryResult(context.ConnectionString, countQuery, 1,
                true, context.KerberosFlow, true, null, cToken)).QueryData.QueryResult[0][0]);
            int max = countResult;
            int? newLimit = context.Transformation.TransformationParams.Count == null ? null : max - context.Transformation.TransformationParams.Count;
            limit = newLimit;
            
            // Deleting as many rows as exist or more, for example Count 100 of 100, gives limit 0
            // and throws instead of producing an empty set.
            if (limit <= 0 || offset >= countResult)
            {
                throw new TransformationDeleteAllRowsException();
            }
        }
        else if (context.Transformation.TransformationParams.TransformationMode == TransformationMode.save)
        {
            // Save top needs no count: the limit is just Count.
            if (context.Transformation.TransformationParams.TransformationDirection == TransformationDirection.top)
            {
                limit = context.Transformation.TransformationParams.Count;
            }
            else if (context.Transformation.TransformationParams.TransformationDirection == TransformationDirection.bottom)
            {
                int countResult = int.Parse((await context.DatabaseHandler.GetQueryResult(context.ConnectionString, countQuery, 1,
                    true, context.KerberosFlow, true, null, cToken)).QueryData.QueryResult[0][0]);
                // Save bottom skips everything but the last Count rows. With 100 rows and Count
                // 10, the offset is 90.
                offset = context.Transformation.TransformationParams.Count == null ? null : countResult - context.Transformation.TransformationParams.Count;
            }
        }

        // In any other mode both values stay null when passed here.
        outputQuery.AddLimitOffset(limit, offset, false, false);
            
        return outputQuery;
    }
}
