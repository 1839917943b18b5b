/*
 * Builds a grouped aggregate query on top of the incoming query by wrapping it as an aliased
 * subquery. It first rejects duplicate output names, then builds a comma-joined list of group-by
 * fields and a list of aggregate expressions. It also rewrites the shared Context.Fields list in
 * place: fields outside the group-by set are removed and each new column is appended as a Double
 * measure, so later steps see the grouped schema. If both lists come out empty, the returned
 * builder has no select or from part set.
 */
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

/// <summary>
/// Содержит методы для трансформации данных путем группировки по указанным полям.
/// </summary>
public sealed class GroupByTransformation : BaseTransformation
{
    /// <summary>
    /// Конструктор.
    /// </summary>
    public GroupByTransformation(BaseTransformationContext context)
        : base(context) { }

    /// <inheritdoc />
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();
        var fields = Context.Fields;
        var transformation = Context.Transformation;
        var innerQueryAlias = GetTransformInnerQueryAlias(transformation);

        var newColumns = transformation.TransformationParams.NewColumns;
        // Throws when two new columns share a name, for example two named "Total", which gives 1
        // distinct name against a count of 2.
        if (newColumns.Select(x => x.NewName).Distinct().Count() != newColumns.Count)
        {
            throw new TransformationGroupByDuplicateNamesException("Найдены дублирующиеся названия столбцов в трансформации \"Группировать по\"");
        }

        // The with-expression copies each column and replaces ColumnName with the matching field
        // alias, or null when no field alias matches.
        var newColumnNamesUsed = transformation.TransformationParams.NewColumns.Select(x =>
                x with { ColumnName = fields.Where(f => f.ColumnAlias == x.ColumnName).Select(f => f.ColumnAlias).FirstOrDefault() })
            .ToList();

        var groupByColumns = transformation.TransformationParams.ColumnNames;

        // Group fields follow the order of Context.Fields, not of ColumnNames, and group names
        // that match no field are dropped silently.
        var groupFields = string.Join(", ", fields.Where(x => groupByColumns.Contains(x.ColumnAlias)).Select(x => $"{Context.DatabaseHandler.ExpressionBuilder.Field(x.ColumnAlias)}"));
        var aggFields = string.Join(", ", newColumnNamesUsed.Select(x => $"{QueryConstructionHelper.GetFunctionRepresentation(Context.DatabaseHandler.ExpressionBuilder, x.AggregateFunction, Context.DatabaseHandler.ExpressionBuilder.Field(x.ColumnName))} AS {Context.DatabaseHandler.ExpressionBuilder.Field(x.NewName)}"));

        // The list is materialized first so that Context.Fields is not modified while it is being
        // enumerated.
        var fieldsToRemove = fields.Where(x => !groupByColumns.Contains(x.ColumnAlias)).ToList();
        foreach (var fieldToRemove in fieldsToRemove)
        {
            fields.Remove(fieldToRemove);
        }

        // Each new column uses NewName as both its name and alias, and is typed Double whatever
        // its aggregate function.
        fields.AddRange(transformation.TransformationParams.NewColumns.Select(column => new DataSetFieldViewModel
            {
                ColumnName = column.NewName,
                ColumnAlias = column.NewName,
                DataType = Core.Enums.DataSetFieldDataType.Double,
                FieldType = Core.Enums.DataSetFieldType.Measure,
            })
        );

        var queryBuilder = new QueryBuilder(Context.DatabaseHandler);

        // With group "Region" and one SUM, this gives SELECT Region, SUM(...) AS name FROM (input)
        // alias GROUP BY Region.
        if (!string.IsNullOrEmpty(groupFields) && !string.IsNullOrEmpty(aggFields))
        {
            queryBuilder.SelectPart = groupFields + ", " + aggFields;
            queryBuilder.FromPart = Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.ToString(), innerQueryAlias);
            queryBuilder.GroupByPart = groupFields;
        }

        // With no group fields, the aggregates run over the whole input as one row and no GROUP BY
        // is set.
        if (string.IsNullOrEmpty(groupFields) && !string.IsNullOrEmpty(aggFields))
        {
            queryBuilder.SelectPart = aggFields;
            queryBuilder.FromPart = Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.ToString(), innerQueryAlias);
        }

        // With no aggregates, GROUP BY alone returns each distinct combination of the group
        // fields.
        if (!string.IsNullOrEmpty(groupFields) && string.IsNullOrEmpty(aggFields))
        {
            queryBuilder.SelectPart = groupFields;
            queryBuilder.FromPart = Context.DatabaseHandler.ExpressionBuilder.SubQuery(outputQuery.ToString(), innerQueryAlias);
            queryBuilder.GroupByPart = groupFields;
        }

        return Task.FromResult(queryBuilder);
    }
}
