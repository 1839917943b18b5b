/*
 * Fills empty cells of chosen columns with the nearest non-empty value from an earlier or later
 * row in a given order. The input's outer query becomes a CTE. A second CTE adds a ROW_NUMBER rank
 * over the order column, plus, for each column to fill, a trimmed string copy in which blanks
 * become NULL. The final select takes that copy or, when it is NULL, a value found by a per-column
 * correlated fragment from the database handler. Unlike the other transformations, this one
 * replaces the outer query rather than wrapping it.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Transformations;

/// <summary>
/// Provides a transformation for filling in missing data in columns.
/// </summary>
public sealed class FillTransformation : BaseTransformation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FillTransformation"/> class.
    /// </summary>
    /// <param name="context">The transformation context.</param>
    public FillTransformation(BaseTransformationContext context)
        : base(context)
    {
    }

    /// <summary>
    /// Applies the transformation to the input query asynchronously.
    /// </summary>
    /// <param name="inputQuery">The input query.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>The query builder with the transformation applied.</returns>
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var queryBuilder = inputQuery.ToQueryBuilder();
        var parameters = Context.Transformation.TransformationParams;
        var itemsTocompleteColumns = Context.Transformation.TransformationParams.ColumnNames ?? throw new InvalidOperationException("columnsToFill is null");
        // CTE names come from the first listed column, with spaces turned into underscores. An
        // empty list throws on the index.
        var baseQueryName = "fillBaseQueryForColumn_" + itemsTocompleteColumns[0].Replace(" ", "_");

        var innerBaseCteName = ("fillInnerBaseQuery_" + itemsTocompleteColumns[0]).Replace(" ", "_");
        var sortingItemIdAlias = (string)Context.DatabaseHandler.ExpressionBuilder.Field("vId");
        var outerFormTemplateFieldName = (string)Context.DatabaseHandler.ExpressionBuilder.Field("fillSubquery");
        
        // IsFillable, ColumnAlias, FillableColumnAlias, SubQueryColumnAlias
        var fields = new List<(bool, string, string, string)>();
        
        foreach (var field in Context.Fields)
        {
            var wantToFillInThisColumn = itemsTocompleteColumns.Contains(field.ColumnName); 
            fields.Add((wantToFillInThisColumn, field.ColumnAlias ?? "", "fill_" + field.ColumnAlias, "fillSubquery_" + field.ColumnAlias));
        }
        
        // The order column is looked up by name, and First throws if no field has that name.
        var columnWithItemOrder = (string)Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields
            .First(x => x.ColumnName == parameters.OrderBy).ColumnAlias);
        
        var sortOtder = parameters.SortType is ConfigSortType.Desc ? "Desc" : "Asc";
        
        var innerRankSelectPart = $"{SqlKeyword.RowNumberOver}({SqlKeyword.OrderBy} {columnWithItemOrder} {sortOtder}) {SqlKeyword.As} {sortingItemIdAlias}";

        // NULLIF(TRIM(...), '') makes blank and whitespace-only values count as missing, so a
        // filled column comes out in its string form.
        var innerFillSelectPart = string.Join(", ",
            fields
                .Where(x => x.Item1)
                .Select(x => $"{SqlKeyword.NullIf}({SqlKeyword.Trim}({Context.DatabaseHandler.ExpressionBuilder.CastToString(Context.DatabaseHandler.ExpressionBuilder.Field(x.Item2))}), '') {SqlKeyword.As} {Context.DatabaseHandler.ExpressionBuilder.Field(x.Item3)}"));

        // The input's CTEs are copied first because the new inner CTE contains the input's outer
        // query, which may refer to them.
        queryBuilder.AddCtesFrom(inputQuery);
        queryBuilder.AddCte(innerBaseCteName, inputQuery.OuterQuery);
        queryBuilder.AddCte($"{baseQueryName}", $"{SqlKeyword.Select} *, {innerRankSelectPart}, {innerFillSelectPart} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.Field(innerBaseCteName)}");
        
        // Fillable columns read fill_ from the base CTE and fall back to the same column under the
        // fillSubquery_ alias, which the fragments below must provide. Other columns are read as
        // is.
        var outerFields = string.Join(", ", 
            fields
                .Select(x => x.Item1 ? $"{SqlKeyword.Coalesce}({Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}." +
                              $"{Context.DatabaseHandler.ExpressionBuilder.Field(x.Item3)}, {Context.DatabaseHandler.ExpressionBuilder.Field(x.Item4)}." +
                              $"{Context.DatabaseHandler.ExpressionBuilder.Field(x.Item3)}) {SqlKeyword.As} {Context.DatabaseHandler.ExpressionBuilder.Field(x.Item2)}" : 
                              $"{Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}." +
                              $"{Context.DatabaseHandler.ExpressionBuilder.Field(x.Item2)}"));
        
        var baseQuery = $"{SqlKeyword.Select} {outerFields} {SqlKeyword.From} {Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}";

        char compareMark;
        string operationType;
        // lag looks at rows with a smaller vId, nearest first. Otherwise it looks at rows with
        // a larger vId, ascending.
        if (parameters.TransformationMode is TransformationMode.lag)
        {
            compareMark = '<';
            operationType = "Desc";
        }
        else
        {
            compareMark = '>';
            operationType = "Asc";
        }
        
        var filteredFields = fields
            .Where(x => x.Item1)
            .ToList();
        
        // For a row ranked 5 under lag, candidates have vId < 5 and are sorted descending, so rank
        // 4 is tried first.
        var fillQuery = $"{SqlKeyword.And} {sortingItemIdAlias} {compareMark} {Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}.{sortingItemIdAlias} " +
                        $"{SqlKeyword.OrderBy} {sortingItemIdAlias} {operationType}";
        
        var selectPart = new List<string>(filteredFields.Count);
        foreach (var field in filteredFields)
        {
            // A candidate row counts only when the current row's copy is NULL and the unqualified
            // copy is not NULL.
            var innerQuery = $"{SqlKeyword.Where} {Context.DatabaseHandler.ExpressionBuilder.Field(baseQueryName)}." +
                             $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.Item3)} {SqlKeyword.IsNull} {SqlKeyword.And} " +
                             $"{Context.DatabaseHandler.ExpressionBuilder.Field(field.Item3)} {SqlKeyword.IsNotNull} {fillQuery}";

            var selectSubQuery = Context.DatabaseHandler.GetSubQueryForTransformationFill(innerQuery, baseQueryName, outerFormTemplateFieldName, field);
            
            selectPart.Add(selectSubQuery);
        }

        // The fragments are appended after FROM of the base CTE, one per filled column, joined by
        // spaces.
        queryBuilder.OuterQuery = baseQuery + " " + string.Join(' ', selectPart);
        return Task.FromResult(queryBuilder);
    }
}
