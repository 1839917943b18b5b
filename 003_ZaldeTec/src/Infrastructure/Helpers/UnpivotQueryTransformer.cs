/*
 * Rewrites a built query so that each listed field becomes its own row, with the field's alias in
 * an attribute column and its value in a value column, while the other columns are repeated
 * unchanged. Each dialect variant creates a new QueryBuilder that copies the source's CTEs, then
 * emits one SELECT per unpivoted field and joins them with UNION ALL. The common and Oracle
 * variants read the source through a named CTE and sort by the attribute column. The SQL Server
 * variant inlines the source into each branch and does not sort.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Infrastructure.Helpers;

public static class UnpivotQueryTransformer
{
    /// <summary>
    /// Общая реализация для PostgreSQL, Firebird и MySQL
    /// </summary>
    public static QueryBuilder TransformCommon(
        QueryBuilder query, 
        List<DataSetFieldViewModel> unpivotedFields,
        DataSetTransformationViewModel transformation,
        string[] otherFieldNames,
        string attributeColumnName,
        string valueColumnName,
        DataSetFieldDataType baseDataType,
        SqlExpressionBuilder expressionBuilder)
    {
        // The CTE name includes SortOrder, so it stays distinct from an earlier unpivot CTE copied
        // in by AddCtesFrom. For example, SortOrder 2 gives "unpivotBaseQuery2".
        string cteName = $"unpivotBaseQuery{transformation.SortOrder}";
        var newQuery = new QueryBuilder(query.DbHandler);
        // Existing CTEs are copied before the source is added as a CTE, so the source can still
        // refer to them.
        newQuery.AddCtesFrom(query);
        newQuery.AddCte(cteName, query.OuterQuery);

        var unionParts = new List<string>();
        
        foreach (var field in unpivotedFields)
        {
            var localColumns = otherFieldNames.Select(s => $"{expressionBuilder.Field(s)}").ToList();
            // The alias is written as a string literal with single quotes doubled, so a column
            // named O'Brien produces the attribute value 'O''Brien'.
            localColumns.Add($"'{EscapeLiteral(field.ColumnAlias)}' AS {expressionBuilder.Field(attributeColumnName)}");
            
            // Для полей неосновного типа преобразуем в строку тип выбираемого поля
            string fieldValueExpression  = field.DataType == baseDataType ? $"{expressionBuilder.Field(field.ColumnAlias)}" : expressionBuilder.CastToString($"{expressionBuilder.Field(field.ColumnAlias)}", false).ToString();           
            // UNION ALL needs every branch's value column to have a compatible type, which is why
            // fields not of baseDataType are cast above.
            localColumns.Add($"{fieldValueExpression } AS {expressionBuilder.Field(valueColumnName)}");

            string localQuery = $"SELECT {string.Join(", ", localColumns)} FROM {expressionBuilder.Field(cteName)}";
            unionParts.Add(localQuery);
        }
        
        // Wrapping the union in an aliased subquery lets ORDER BY apply to all combined rows,
        // grouping them by attribute name.
        newQuery.OuterQuery = $"SELECT * FROM ({string.Join( " UNION ALL ", unionParts)}) {expressionBuilder.SubQueryAlias("unpivotInnerQuery")} ORDER BY {expressionBuilder.Field(attributeColumnName)}";
        
        return newQuery;
    }

    /// <summary>
    /// MS Sql Server не поддерживает синтаксис CTE с внутренними SELECT, делаем через вложенные запросы
    /// </summary>
    public static QueryBuilder TransformMsSql(
        QueryBuilder query, 
        List<DataSetFieldViewModel> unpivotedFields,
        DataSetTransformationViewModel transformation,
        string[] otherFieldNames,
        string attributeColumnName,
        string valueColumnName,
        DataSetFieldDataType baseDataType,
        SqlExpressionBuilder expressionBuilder)
    {
        // No CTE is added for the source here; instead, its OuterQuery is inlined into every union
        // branch.
        var newQuery = new QueryBuilder(query.DbHandler);
        newQuery.AddCtesFrom(query);
        var unionParts = new List<string>();
        // The counter gives each inlined subquery a distinct alias. For example, the second field
        // with SortOrder 3 gets UnpivotSubQuery2_3.
        int querryNumber = 1;
        foreach (var field in unpivotedFields)
        {
            var localColumns = otherFieldNames.Select(s => QuoteIdentifier(s)).ToList();
            localColumns.Add($"'{EscapeLiteral(field.ColumnAlias)}' AS {QuoteIdentifier(attributeColumnName)}");
            
            // Для полей неосновного типа преобразуем в строку тип выбираемого поля 
            string fieldValueExpression  = field.DataType == baseDataType ? QuoteIdentifier(field.ColumnAlias) : expressionBuilder.CastToString(QuoteIdentifier(field.ColumnAlias), false);           
            localColumns.Add($"{fieldValueExpression} AS {QuoteIdentifier(valueColumnName)}");

            
            string localQuery = $"SELECT {string.Join(", ", localColumns)} FROM  ({query.OuterQuery}) as UnpivotSubQuery{querryNumber}_{transformation.SortOrder} ";
            unionParts.Add(localQuery);
            
            querryNumber++;
        }
        
        // The result is the bare UNION ALL with no outer SELECT or ORDER BY, so row order is not
        // fixed.
        newQuery.OuterQuery = $@" {string.Join( " UNION ALL ", unionParts)}";
        
        return newQuery;
    }

    /// <summary>
    /// Специфическая реализация для Oracle 
    /// </summary>
    public static QueryBuilder TransformOracle(
        QueryBuilder query, 
        List<DataSetFieldViewModel> unpivotedFields,
        DataSetTransformationViewModel transformation,
        string[] otherFieldNames,
        string attributeColumnName,
        string valueColumnName,
        DataSetFieldDataType baseDataType,
        SqlExpressionBuilder expressionBuilder)
    {
        string cteName = $"unpivotBaseQuery{transformation.SortOrder}";
        var newQuery = new QueryBuilder(query.DbHandler);
        newQuery.AddCtesFrom(query);
        newQuery.AddCte(cteName, query.OuterQuery);

        var unionParts = new List<string>();
        
        foreach (var field in unpivotedFields)
        {
            var localColumns = otherFieldNames.Select(identifier => expressionBuilder.Field(identifier).ToString()).ToList();
            localColumns.Add($"'{EscapeLiteral(field.ColumnAlias)}' {SqlKeyword.AS} {expressionBuilder.Field(attributeColumnName)}");
            
            // Oracle casts every value to string whatever baseDataType is, so all branches share a
            // string value column.
            string fieldValueExpression = expressionBuilder.CastToString(expressionBuilder.Field(field.ColumnAlias), false);
            localColumns.Add($"{fieldValueExpression} {SqlKeyword.AS} {expressionBuilder.Field(valueColumnName)}");

            string localQuery = $"{SqlKeyword.SELECT} {string.Join(", ", localColumns)} {SqlKeyword.FROM} {expressionBuilder.Field(cteName)}";
            unionParts.Add(localQuery);
        }
        
        // Here the result is set through separate SELECT, FROM and ORDER BY parts rather than one
        // OuterQuery string.
        newQuery.SelectPart = "*";
        newQuery.FromPart = expressionBuilder.SubQuery(string.Join(" UNION ALL ", unionParts), "unpivotInnerQuery");
        newQuery.OrderByPart = expressionBuilder.Field(attributeColumnName);
        
        return newQuery;
    }

    /// <summary>
    /// Doubles single quotes for use inside a SQL string literal; null stays null.
    /// </summary>
    private static string EscapeLiteral(string value)
    {
        return value?.Replace("'", "''");
    }

    private static string QuoteIdentifier(string name)
    {
        // Wraps the name in double quotes and doubles any inner double quote, so a"b becomes
        // "a""b".
        return "\"" + name?.Replace("\"", "\"\"") + "\"";
    }
}
