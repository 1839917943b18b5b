/*
 * Applies the configured filter groups as a WHERE clause around the incoming query. Each group
 * becomes a parenthesized chain of filter expressions linked by their own Join values, and the
 * groups are combined with AND. Filters whose alias matches no field are dropped, and when none
 * match, the query is returned unchanged.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Transformations
{
    public sealed class FilterTransformation : BaseTransformation
    {
        public FilterTransformation(BaseTransformationContext context) : base(context)
        {
        }

        public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            var outputQuery = inputQuery.ToQueryBuilder();

            var fields = Context.Fields;
            var transformation = Context.Transformation;

            var filteredFieldNames =
                transformation.TransformationParams.Filters
                .SelectMany(x => x.Select(z => z.ColumnAlias))
                .ToList();

            var filteredFields = fields.Where(x => filteredFieldNames.Contains(x.ColumnAlias)).ToList();

            // When any filter alias matches a field, that filter yields a group part, so the WHERE
            // clause built below is never empty.
            if (filteredFields.Count == 0)
                return Task.FromResult(outputQuery);

            var expressions = new List<string>();

            foreach (var filterGroup in transformation.TransformationParams.Filters)
            {
                if (filterGroup.Count == 0) continue;

                var groupParts = new List<string>();
                // joinIndex counts only the filters kept in this group, so the first kept filter
                // gets no join prefix even when earlier entries were skipped.
                var joinIndex = 0;

                foreach (var filter in filterGroup)
                {
                    var field = filteredFields.FirstOrDefault(x => x.ColumnAlias == filter.ColumnAlias);
                    if (field == null) continue;

                    var filterExpr = Context.DatabaseHandler.GetFilterExpression(
                        fieldId: 0,
                        filterType: filter.FilterType,
                        values: filter.Values,
                        columnAlias: field.ColumnAlias,
                        dataType: field.DataType,
                        dsId: 0,
                        filterMode: QueryConstructionMode.Table);

                    // The join text is upper-cased and prefixed, so a group [x > 1, y = 2 joined
                    // by or] yields '(exprX OR exprY)', and two such groups give '(...) AND
                    // (...)'.
                    if (filter.Join != null && joinIndex > 0)
                        filterExpr = filter.Join.ToString()?.ToUpper() + " " + filterExpr;

                    groupParts.Add(filterExpr);
                    joinIndex++;
                }

                if (groupParts.Count > 0)
                    expressions.Add("(" + string.Join(" ", groupParts) + ")");
            }

            var selectElements = fields.Select(@field => Context.DatabaseHandler.ExpressionBuilder.Field(@field.ColumnAlias).ToString())
                .ToList();

            var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectElements, false);
            var subqueryAlias = GetTransformInnerQueryAlias(transformation);
            var filterStatement = string.Join(" AND ", expressions);
            // The select list repeats every field by alias, so the filter leaves the column set
            // unchanged.
            outputQuery.OuterQuery = $"{selectPart} {PsqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, subqueryAlias)} {PsqlKeyword.Where} {filterStatement}";

            return Task.FromResult(outputQuery);
        }
    }
}
