/*
 * Adapts the shared SQL builder to Microsoft SQL Server. String literals get the N prefix for
 * Unicode. Dates, times and datetimes become CAST expressions from formatted text. String casts
 * target nvarchar(max), and length, position and substring use LEN, CHARINDEX and SUBSTRING.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed class MsSqlExpressionBuilder : SqlExpressionBuilder, ISqlBasicOperationsProvider, IBetweenOperationProvider, IOrderOperationProvider, INullCheckProvider, ILikeOperationProvider, ILogicOperationsExpressionProvider, IContainsInOperationsExpressionProvider, IBasicDataTypesExpressionBuilder, IFieldProvider, IEqualOperationProvider, IAggregationFunctionsExpressionProvider
{
    public override Expr String(string value) => this.Expr($"N{base.String(value)}");

    /// <summary>
    /// Formatting to whole seconds drops any fractional seconds before the value is cast to
    /// DATETIME.
    /// </summary>
    public override Expr DateTime(DateTime value) => ToDateTime($"{value:yyyy-MM-dd HH:mm:ss}");

    public override Expr Date(DateOnly value) => ToDate($"{value:yyyy-MM-dd}");

    public override Expr Time(TimeOnly value) => ToTime($"{value:HH:mm:ss}");

    public Expr ToString(Expr expr) => this.Expr($"{SQLKeyword.CAST}({expr} as nvarchar(max))");

    public Expr Lower(Expr expr) => this.Expr($"LOWER({expr})");

    private Expr ToDate(string expr) => this.Expr("CAST('" + expr + "' as DATE)");

    private Expr ToDateTime(string expr) => this.Expr("CAST('" + expr + "' as DATETIME)");

    private Expr ToTime(string expr) => this.Expr("CAST('" + expr + "' AS TIME)");

    public override Expr Length(Expr expr) => this.Expr($"LEN({expr})");

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        string alias = needAlias ? SQLKeyword.AS.AddWhiteSpaces() + argument : string.Empty;
        return this.Expr($"{SQLKeyword.CAST}({argument} {SQLKeyword.AS} nvarchar(max)){alias}");
    }

    public override string GetUnicodeRepresentation(string input) => 'N' + input;

    /// <summary>
    /// CHARINDEX takes the substring first, so the arguments are swapped relative to the method's
    /// parameters.
    /// </summary>
    public override Expr Position(string str, string substr) => this.Expr($"{SQLKeyword.CHARINDEX}({substr}, {str})");

    /// <summary>
    /// Without a length, LEN(input) is used, which always reaches the end of the string, for
    /// example SUBSTRING(x, 3, LEN(x)).
    /// </summary>
    public override string GetSubstringFunctionRepresentation(string input, string start, string? length = null)
    {
        string lengthPartQuery = length != null ? length.ToString() : GetLengthFunctionRepresentation(input);
        return SQLKeyword.SUBSTRING + '(' + input + ", " + start + ", " + lengthPartQuery + ')';
    }

    protected override string GetLengthFunctionRepresentation(string input) => SQLKeyword.LEN + '(' + input + ')';
}
