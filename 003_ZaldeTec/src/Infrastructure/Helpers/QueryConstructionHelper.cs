using ZaldeTec.Core.Enums.Function;
using ZaldeTec.DataHandlers.ExpressionBuilder;

namespace ZaldeTec.Infrastructure.Helpers;
public static class QueryConstructionHelper
{
    /// <summary>
    /// Получить строковое представление функции
    /// </summary>
    /// <param name="provider">Конкретный провайдер для создания выражения</param>
    /// <param name="functionType">Тип функции</param>
    /// <param name="columnName">Выражение (филд либо формула)</param>
    /// <returns>Полное значение агрегации</returns>
    public static string GetFunctionRepresentation(this IAggregationFunctionsExpressionProvider provider, FunctionType? functionType, string columnName)
    {
        // A null or unlisted function type returns the column with no aggregation.
        return functionType switch
        {
            FunctionType.MAX => provider.Max(columnName),
            FunctionType.MIN => provider.Min(columnName),
            FunctionType.AVG => provider.Avg(columnName),
            FunctionType.SUM => provider.Sum(columnName),
            FunctionType.COUNT => provider.Count(columnName),
            FunctionType.COUNTD => provider.CountD(columnName),
            _ => columnName,
        };
    }

    public static string GetSelectPart(this SqlExpressionBuilder sqlExpressionBuilder, IEnumerable<string> selectArguments, bool useDistinct = false)
    {
        // With useDistinct false, the result still has two spaces, e.g. "SELECT  a, b", which SQL
        // accepts.
        string distinct = useDistinct ? "DISTINCT" : "";
        return "SELECT" + " " + distinct + " " + string.Join(", ", selectArguments);
    }

    /// <summary>
    /// Расширение для вставки скобок у выражений и формул
    /// </summary>
    /// <param name="expr">выражение из запроса (филд либо формула)</param>
    /// <returns>Выражение в скобках</returns>
    public static Expr AddBrackets(this Expr expr) => new("(" + expr.ToString() + ")");

    /// <summary>
    /// Расширение для того чтобы выражение содержало только пробелы вокруг
    /// </summary>
    public static Expr AddWhiteSpaces(this Expr expr) => new(" " + expr.ToString() + " ");
    public static Expr AddLeftWhiteSpace(this Expr expr) => new(" " + expr.ToString());
    public static string AddWhiteSpaces(this string expr) => " " + expr + " ";
}
