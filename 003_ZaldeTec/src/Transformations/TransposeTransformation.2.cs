/*
 * Transposes a query's result by generating SQL, so that each source column becomes an output row
 * and each source row becomes an output column. The input query is executed once to learn its
 * column aliases, types and row count, which fix the shape of the generated SQL. The query is then
 * rebuilt from chained CTEs: the input, a cast CTE that numbers rows and turns values into
 * strings, and a sparse CTE of one UNION ALL branch per source column. A final GROUP BY with MAX
 * collapses the sparse rows.
 */
using ZaldeTec.Core.Configuration;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Configuration;

namespace ZaldeTec.Transformations;

public sealed class TransposeTransformation : BaseTransformation
{

	private QueryConstructionSettings QueryConstructionSettings { get; set; }


	public TransposeTransformation(QueryConstructionSettings queryConstructionSettings, TransformationContextWithKerberosFlow context)
			: base(context)
	{
		this.QueryConstructionSettings = queryConstructionSettings;
	}


	public override async Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
	{
		var context = this.Context as TransformationContextWithKerberosFlow;
		var outputQuery = inputQuery.ToQueryBuilder();
		string rownumAlias = "rn__eb61f3";
		string colnumAlias = "cn__eb61f3";
		
		// The settings limit wins unless it is 0 or less; when both limits are positive the
		// smaller applies, e.g. 500 and 1000 give 500; when both are 0 or less, no check is made.
		int maxNumberOfColumns = this.QueryConstructionSettings.MaxNumberOfColumnsInQueryResult;
		if (maxNumberOfColumns <= 0)
		{
			maxNumberOfColumns = context.DatabaseHandler.MaxNumberOfColumns;
		}
		else if (context.DatabaseHandler.MaxNumberOfColumns > 0)
		{
			maxNumberOfColumns = Math.Min(maxNumberOfColumns, context.DatabaseHandler.MaxNumberOfColumns);
		}
		
		// Executing the query here makes the row count, and so the number of generated output
		// columns, depend on the data at build time.
		var originalQuery = await context.DatabaseHandler.GetQueryResult(
				context.ConnectionString,
				outputQuery,
				null,
				true,
				context.KerberosFlow,
				true,
				null,
				cToken);
		
		var columns = originalQuery.QueryData.FieldData.Select(data => data.ColumnAlias).ToArray();
		int numberOfRows = originalQuery.QueryData.QueryResult.Count;
		
		// Source rows become output columns, so the row count is what gets checked against the
		// column limit.
		if (maxNumberOfColumns > 0 && numberOfRows > maxNumberOfColumns)
		{
			throw new QueryConstructionException($"Too many columns. Maximum number of columns allowed: {maxNumberOfColumns}.");
		}
		
		string inputCteAlias = NamingHelper.GetCteAlias(outputQuery.ToString(), "InputCte");
		outputQuery.AddCte(inputCteAlias, outputQuery);

        var staggeredStep1 = new QueryBuilder(context.DatabaseHandler)
        {
            FromPart = Context.DatabaseHandler.ExpressionBuilder.Field(inputCteAlias)
        };
        staggeredStep1.AddSelectElement($"ROW_NUMBER() OVER({context.DatabaseHandler.DefaultOrderByPart})", rownumAlias);
		
		var staggeredStep2 = new List<QueryBuilder>();
		for (int i = 0; i < columns.Length; i++)
		{
			var dataType = originalQuery.QueryData.FieldData[i].DataType;
			// A matching context field's type overrides the type reported by the result metadata.
			var field = context.Fields.FirstOrDefault(f => f.ColumnAlias == columns[i]);
			if (field != null)
			{
				dataType = field.DataType;
			}
			if (dataType is var typeName && (typeName == Core.Enums.DataSetFieldDataType.DateTime || 
				dataType == Core.Enums.DataSetFieldDataType.Timestamp || dataType == Core.Enums.DataSetFieldDataType.Time))
            {
                // we keep DateTime list of columns in the string format
                staggeredStep1.AddSelectElement(context.DatabaseHandler.GetDateTimeToStringRepresentation(dataType, columns[i]), columns[i]);
            }
            else
            {
				// All values are cast to strings so that every UNION ALL branch puts one type into
				// each C column, even though each branch carries a different source column.
				staggeredStep1.AddSelectElement(context.DatabaseHandler.ExpressionBuilder.CastToString(Context.DatabaseHandler.ExpressionBuilder.Field(columns[i]), false), columns[i]);
			}
		}
		string staggeredCteAlias = NamingHelper.GetCteAlias(staggeredStep1.ToString(), "CastCte");
		for (int i = 0; i < columns.Length; i++)
		{
			var columnTransform = new QueryBuilder(context.DatabaseHandler){ FromPart = Context.DatabaseHandler.ExpressionBuilder.Field(staggeredCteAlias) };
			// The 1-based column number is later used to group and order the final rows.
			columnTransform.AddSelectElement((i + 1).ToString(), colnumAlias);
			for (int u = 1; u <= numberOfRows; u++)
			{
				// With no ELSE, the CASE yields NULL except on row u: for 3 rows, the branch for
				// column A fills only C2 on row 2.
				string caseStatement = $"CASE WHEN {Context.DatabaseHandler.ExpressionBuilder.Field(rownumAlias)} = {u} THEN {Context.DatabaseHandler.ExpressionBuilder.Field(staggeredCteAlias)}.{Context.DatabaseHandler.ExpressionBuilder.Field(columns[i])} END";
				columnTransform.AddSelectElement(caseStatement, $"C{u}");
			}
			staggeredStep2.Add(columnTransform);
		}
		
		// The cast CTE is added before the sparse CTE, which reads from it.
		outputQuery.AddCte(staggeredCteAlias, staggeredStep1);
        var transposeStep1 = new QueryBuilder(context.DatabaseHandler, string.Join($"\nUNION ALL\n", staggeredStep2.Select(p => p.ToString())));
		string transposeStep1CteAlias = NamingHelper.GetCteAlias(transposeStep1.ToString(), "SparseResultCte");
		outputQuery.AddCte(transposeStep1CteAlias, transposeStep1);

        outputQuery.AddSelectElement(Context.DatabaseHandler.ExpressionBuilder.Field(colnumAlias), colnumAlias);
		for (int u = 1; u <= numberOfRows; u++)
		{
			string column = Context.DatabaseHandler.ExpressionBuilder.Field($"C{u}");
			// The alias is written inline with AS, so null is passed as the element alias; MAX
			// keeps the single non-null value per group.
			outputQuery.AddSelectElement($"MAX({column}) AS {Context.DatabaseHandler.ExpressionBuilder.Field($"Column{u}")}", null);
		}
		outputQuery.FromPart = Context.DatabaseHandler.ExpressionBuilder.Field(transposeStep1CteAlias);
		outputQuery.GroupByPart = Context.DatabaseHandler.ExpressionBuilder.Field(colnumAlias);
		outputQuery.OrderByPart = $"{Context.DatabaseHandler.ExpressionBuilder.Field(colnumAlias)} {context.DatabaseHandler.ExpressionBuilder.GetSortOrderPart(Core.Enums.ConfigSortType.NoSort)}";

		return outputQuery;
	}
}
