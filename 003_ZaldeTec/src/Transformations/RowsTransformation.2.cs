/*
 * Keeps or deletes a number of rows at the top or bottom of the result. The input query is wrapped
 * in a SELECT of all current fields. A limit and offset are then computed from the mode, direction
 * and Count, querying the database for the row count when needed. Finally they are applied with
 * AddLimitOffset.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.Concrete.Etl;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Преобразование строк
/// </summary>
public sealed class RowsTransformation : BaseTransformation
{
    public RowsTransformation(BaseTransformationContext context) : base(context)
    {
    }

    public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var context = Context as TransformationContextWithKerberosFlow;
        var outputQuery = inputQuery.ToQueryBuilder();

        var selectArgs = context.Fields.Select(s => $"{Context.DatabaseHandler.ExpressionBuilder.Field(s.ColumnAlias)}").ToList();

        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectArgs, false);

        var outerQueryAlias = GetTransformInnerQueryAlias(context.Transformation);
        outputQuery.OuterQuery = $"{selectPart} {EvvivioSqlConstants.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, outerQueryAlias)}";

        var limit = (int?)null;
        var offset = (int?)null;

        // The count query is a clone, so wrapping it in SELECT COUNT(*) leaves outputQuery
        // untouched. It counts rows after this step's wrapping but before any limit.
        var countQuery = outputQuery.Clone();
        countQuery.OuterQuery = "SELECT COUNT(*) FROM (" + countQuery.OuterQuery + ") AS \"countQuery\"";

        // Delete example with 10 rows and Count 3: top gives offset 3 and limit 7, keeping rows
        // 4–10. Bottom gives no offset and limit 7, keeping rows 1–7.
        if (context.Transformation.TransformationParams.TransformationMode == TransformationMode.delete)
        {
            // Direction is top and not need subtract from Count - just Offset = Count, because ignored top rows
            if (context.Transformation.TransformationParams.TransformationDirection == TransformationDirection.top)
            {
                offset = context.Transformation.TransformationParams.Count;
            }

            // The row count is read from the first cell of the first result row and parsed as int.
            var resultCount = int.Parse((await context.DatabaseHandler.GetQueryResult(context.ConnectionString,
                    countQuery, 1, true, context.KerberosFlow, true, null, cToken))
                .QueryData.QueryResult[0][0]);

            // Если на этом шаге с учетом прошлых удалено все (строк После\До (2) - Удаление строк (найдено строк 2))
            limit = resultCount - context.Transformation.TransformationParams.Count;
            // Throws when nothing would remain. For example, Count 10 of 10 rows gives limit 0,
            // and a top offset at or past the row count also throws.
            if (limit <= 0 || offset >= resultCount)
                throw new TransformationDeleteAllRowsException();
        }
        else if (context.Transformation.TransformationParams.TransformationMode.GetValueOrDefault() == TransformationMode.save)
        {
            // Save top uses Count only as a limit without querying the count: Count 3 keeps rows
            // 1–3.
            if (context.Transformation.TransformationParams.TransformationDirection == TransformationDirection.top)
            {
                limit = context.Transformation.TransformationParams.Count;
            }
            else if (context.Transformation.TransformationParams.TransformationDirection.GetValueOrDefault() ==
                     TransformationDirection.bottom)
            {
                var resultCount = int.Parse((await context.DatabaseHandler.GetQueryResult(context.ConnectionString,
                        countQuery, 1, true, context.KerberosFlow, true, null, cToken))
                    .QueryData.QueryResult[0][0]);

                // Save bottom skips all but the last Count rows: 10 rows and Count 3 give offset 7
                // and no limit, keeping rows 8–10.
                offset = resultCount - context.Transformation.TransformationParams.Count;
            }
        }

        // Either value may still be null here, depending on mode and direction.
        outputQuery.AddLimitOffset(limit, offset);

        return outputQuery;
    }
}
