/*
 * Builds a grouping query over the incoming query by wrapping it as a subquery, selecting the
 * group-by fields first and then each aggregate under its new name. Before any SQL is built, it
 * rejects new names that repeat or that collide with group-by columns. It also rewrites the shared
 * Context.Fields list in place, so later steps see only the grouping columns followed by the new
 * aggregate columns.
 */
using ZaldeTec.Database.Models;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations
{
    /// <summary>
    /// Трансформация "Группировать по"
    /// </summary>
    public sealed class GroupByTransformation : BaseTransformation
    {
        public GroupByTransformation(BaseTransformationContext context) : base(context) { }

        public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            var inputQueryBuilder = inputQuery.ToQueryBuilder();

            var fields = Context.Fields;

            var cv = Context.Transformation;

            var transformInnerQueryAlias = GetTransformInnerQueryAlias(cv);

            var newColumns = cv.TransformationParams.NewColumns;

            // Two aggregates both named "Total" plus one named "Avg" give 2 distinct names against
            // a count of 3, so this throws.
            if (newColumns.Select(x => x.NewName).Distinct().Count() != newColumns.Count)
            {
                throw new TransformationGroupByDuplicateNamesException(
                    "Найдены дублирующиеся названия столбцов в трансформации \"Группировать по\"");
            }

            var groupByColumns = cv.TransformationParams.ColumnNames;

            // Grouping by "Region" and also naming a sum "Region" would produce two output columns
            // with that name, so every such clash is collected and reported together.
            var conflictingNewNames = newColumns.Select(x => x.NewName).Intersect(groupByColumns).ToArray();

            if (conflictingNewNames.Length != 0)
            {
                throw new TransformationGroupByConflictingNamesException(conflictingNewNames);
            }

            // Each source name is replaced by the alias of the first field that matches it, or by
            // null if no field matches.
            var mappedNewColumns = cv.TransformationParams.NewColumns.Select(x => x with
            {
                ColumnName = fields.Where(f => f.ColumnAlias == x.ColumnName).Select(f => f.ColumnAlias).FirstOrDefault()
            });

            //Обязательный порядок группировки
            var newSelectPartByGroupButNotAggregated = string.Join(", ", fields.Where(x => groupByColumns.Contains(x.ColumnAlias))
                .Select(x => $"{Context.DatabaseHandler.ExpressionBuilder.Field(x.ColumnAlias)}").ToList());

            // An empty NewColumns list yields an empty string here, which selects the branch
            // further down.
            var newSelectPartByAggregateFunctions = string.Join(", ", mappedNewColumns
                .Select(x =>
                    $"{QueryConstructionHelper.GetFunctionRepresentation(Context.DatabaseHandler.ExpressionBuilder, x.AggregateFunction, Context.DatabaseHandler.ExpressionBuilder.Field(x.ColumnName))} AS {Context.DatabaseHandler.ExpressionBuilder.Field(x.NewName)}"));

            // ToList snapshots the matches first, because removing items from fields while
            // enumerating the live Where query would throw; ungrouped fields are dropped because
            // they do not exist after grouping.
            foreach (var column in fields.Where(x => !groupByColumns.Contains(x.ColumnAlias)).ToList())
            {
                fields.Remove(column);
            }

            // New columns are appended after the kept grouping fields, which matches the SELECT
            // order, and all are typed Numeric.
            fields.AddRange(cv.TransformationParams.NewColumns.Select(column => new DataSetFieldViewModel
            {
                ColumnName = column.NewName,
                ColumnAlias = column.NewName,
                DataType = Core.Enums.DataSetFieldDataType.Numeric,
                FieldType = Core.Enums.DataSetFieldType.Column
            }));

            QueryBuilder transformationQuery = new QueryBuilder(Context.DatabaseHandler);

            // If both pieces are empty, none of the three branches runs and the builder is
            // returned with no parts set.
            if (!string.IsNullOrEmpty(newSelectPartByGroupButNotAggregated) &&
                !string.IsNullOrEmpty(newSelectPartByAggregateFunctions))
            {
                //select 2 things: groupBy and aggregate 

                transformationQuery.SelectPart =
                    $"{newSelectPartByGroupButNotAggregated}, {newSelectPartByAggregateFunctions}";
                transformationQuery.FromPart = Context.DatabaseHandler.ExpressionBuilder
                    .SubQuery(inputQueryBuilder.ToString(), transformInnerQueryAlias);
                // GROUP BY reuses the SELECT text, so columns follow Context.Fields order, not
                // ColumnNames order: fields A, B, C grouped by C and A give "A, C".
                transformationQuery.GroupByPart = newSelectPartByGroupButNotAggregated;
            }

            // Without grouping columns the aggregates cover the whole input and produce one row.
            if (string.IsNullOrEmpty(newSelectPartByGroupButNotAggregated) &&
                !string.IsNullOrEmpty(newSelectPartByAggregateFunctions))
            {
                //select only aggregation
                transformationQuery.SelectPart = newSelectPartByAggregateFunctions;
                transformationQuery.FromPart = Context.DatabaseHandler.ExpressionBuilder
                    .SubQuery(inputQueryBuilder.ToString(), transformInnerQueryAlias);
            }

            if (!string.IsNullOrEmpty(newSelectPartByGroupButNotAggregated) &&
                string.IsNullOrEmpty(newSelectPartByAggregateFunctions))
            {
                //select only groupping
                transformationQuery.SelectPart = newSelectPartByGroupButNotAggregated;
                transformationQuery.FromPart = Context.DatabaseHandler.ExpressionBuilder
                    .SubQuery(inputQueryBuilder.ToString(), transformInnerQueryAlias);
                transformationQuery.GroupByPart = newSelectPartByGroupButNotAggregated;
            }

            return Task.FromResult(transformationQuery);
        }
    }
}
