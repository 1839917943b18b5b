/*
 * Adds a WHERE clause built from groups of column filters on top of the incoming query. Within a
 * group, filters are joined in order by each filter's Join keyword and wrapped in parentheses. The
 * groups are then combined with AND. Filters on aliases absent from the current fields are
 * dropped. When none remain at all, the query is returned unchanged.
 */
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Transformations;

public sealed class FilterTransformation(BaseTransformationContext context) : BaseTransformation(context)
{
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var fields = Context.Fields;
        var transformationViewModel = Context.Transformation;

        var filteredFieldNames = transformationViewModel.TransformationParams.Filters
            .SelectMany(x => x.Select(z => z.ColumnAlias)).ToList();


        var fieldsWithFilter = fields.Where(x => filteredFieldNames.Contains(x.ColumnAlias)).ToList();

        // No filter refers to a current field, so there is nothing to add and no wrapping SELECT
        // is made.
        if (fieldsWithFilter.Count == 0)
            return Task.FromResult(outputQuery);

        var filtersList = new List<string>();

        foreach (var filterGroup in transformationViewModel.TransformationParams.Filters)
        {
            // Empty groups add nothing and would otherwise produce "()".
            if (filterGroup.Count == 0)
                continue;

            var filterGroupList = new List<string>();


            // i counts only filters actually added, not filters visited. A skipped leading filter
            // therefore never leaves a dangling AND/OR at the start of the group.
            var i = 0;
            foreach (var filter in filterGroup)
            {
                var field = fieldsWithFilter.FirstOrDefault(x => x.ColumnAlias == filter.ColumnAlias);
                if (field == null)
                    continue;

                var filterText = Context.DatabaseHandler.GetFilterExpression(0, filter.FilterType, filter.Values, field.ColumnAlias,
                                     field.DataType, 0, QueryConstructionMode.Table);


                // The Join keyword is prefixed, upper-cased, to every added filter but the first.
                // For example, a = 1 then b = 2 with Join Or gives "(a… OR b…)".
                if (filter.Join != null && i > 0)
                    filterText = filter.Join.ToString()?.ToUpper() + " " + filterText;

                filterGroupList.Add(filterText);
                i++;
            }

            if (filterGroupList.Count != 0)
            {
                filtersList.Add("(" + string.Join(" ", filterGroupList) + ")");
            }
        }

        var selectFields = fields.Select(field => Context.DatabaseHandler.ExpressionBuilder.Field(field.ColumnAlias).ToString())
            .ToList();
        var selectPart = Context.DatabaseHandler.ExpressionBuilder.GetSelectPart(selectFields, false);

        var transformInnerQueryAlias = GetTransformInnerQueryAlias(transformationViewModel);

        // filtersList is non-empty here because at least one filter matched a field, so the WHERE
        // part always has a condition.
        var filterPart = string.Join(" AND ", filtersList);

        outputQuery.OuterQuery =
            $"{selectPart} {RootExpressions.FROM.ToString()} {Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.OuterQuery, transformInnerQueryAlias)}" +
            $" {RootExpressions.WHERE.ToString()} {filterPart}";

        return Task.FromResult(outputQuery);
    }
}
