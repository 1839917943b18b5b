/*
 * Keeps the ODBC escapes but quotes identifiers with backticks and casts to text with MySQL's
 * native CONVERT(x, CHAR), which the inherited GetIsNotNullPart also uses.
 */
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public class OdbcMySqlExpressionBuilder : OdbcExpressionBuilder
{
    public override char QuoteSymbol => '`';

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        var aliasPart = needAlias ? QueryConstructionHelper.AddWhiteSpaces("AS") + argument : string.Empty;

        return Expr($"CONVERT({argument}, CHAR){aliasPart}");
    }
}
