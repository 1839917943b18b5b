using ZaldeTec.Core.Configuration;
using ZaldeTec.DataHandlers.ExpressionBuilder;

namespace ZaldeTec.DatabaseFormulaHandlers.Implementation;


public class MSSQLDatabaseFormulaHandler : AbstractDatabaseFormulaHandler, IDatabaseFormulaHandler
{
    public MSSQLDatabaseFormulaHandler(DatabaseSettings databaseSettings) : base(databaseSettings)
    {
    }

    public override SqlExpressionBuilder ExpressionBuilder => new MsSqlExpressionBuilder();

    protected override string StartToDecimal()
    {
        return "CAST(";
    }

    /// <summary>
    /// Pairs with StartToDecimal to give CAST(x AS float), so "decimal" results here are floating
    /// point.
    /// </summary>
    protected override string EndToDecimal()
    {
        return $"AS float)";
    }

    protected override string StartToString()
    {
        return $"CAST(";
    }

    protected override string EndToString()
    {
        return $"AS CHAR)";
    }

    protected override string StartToDateTime()
    {
        return $"CONVERT(datetime2, ";
    }

    protected override string StartToDate()
    {
        return $"CONVERT(date, ";
    }

    /// <summary>
    /// TRY_CONVERT gives NULL for text that is not a date.
    /// </summary>
    protected override string StartTryToDateTime()
    {
        return $"TRY_CONVERT(datetime2, ";
    }

    protected override string EndToDateTime()
    {
        return ")";
    }

    protected override string EndToDate()
    {
        return ")";
    }

    /// <summary>
    /// The UTC variants add no time-zone argument, so they end the same as the plain ones.
    /// </summary>
    protected override string EndToDateTimeUtc()
    {
        return ")";
    }

    protected override string EndToDateUtc()
    {
        return ")";
    }

    /// <summary>
    /// Formats a date with a pattern, FORMAT(date, pattern); EndToDateTime closes it.
    /// </summary>
    protected override string StartDateFunction()
    {
        return $" FORMAT(";
    }

    protected override string TodayFunction()
    {
        return $"CAST(GETDATE() AS date)";
    }

    /// <summary>
    /// SQL Server has no INTERVAL literal; the amount and unit follow as in the other dialects.
    /// </summary>
    protected override string IntervalFunction()
    {
        return $" INTERVAL ";
    }

    /// <summary>
    /// TRY_CAST gives NULL for text that is not a number.
    /// </summary>
    protected override string StartToInt32OrNull()
    {
        return $"TRY_CAST(";
    }

    protected override string StartToInt64()
    {
        return $"CAST(";
    }

    /// <summary>
    /// Both integer conversions end as bigint, so 32-bit results are widened.
    /// </summary>
    protected override string EndToInt()
    {
        return " AS bigint)";
    }

    /// <summary>
    /// GETDATE takes no argument; StartNow opens a parenthesis around it so EndNow closes it.
    /// </summary>
    protected override string StartNow()
    {
        return $"(GETDATE()";
    }

    protected override string EndNow()
    {
        return ")";
    }

    protected override string CastToDateRepresentation(string date)
    {
        return $"";
    }

    protected override string CastToDateTimeRepresentation(string dateTime)
    {
        return $"";
    }

    protected override string CheckForZeroDivisionStart()
    {
        return $" CASE WHEN ";
    }

    /// <summary>
    /// Produces CASE WHEN divisor = 0 THEN NULL ELSE CAST((expression) AS float) END.
    /// </summary>
    protected override string CheckForZeroDivisionEnd(string expression)
    {
        return $"  = 0 THEN NULL ELSE CAST(({expression}) AS float) END";
    }

    protected override string IsNull(string field)
    {
        return " (" + field + ") IS NULL";
    }

    /// <summary>
    /// SQL Server has no boolean literal, so false is written as a condition that never holds.
    /// </summary>
    protected override string DefaultIsNullValue => $" 1 = 0 ";

    protected override string StartIsNull()
    {
        return $"(";
    }

    protected override string EndIsNull()
    {
        return $") IS NULL";
    }

    protected override string StartCastType(Type type)
    {
        if (type == typeof(decimal) || type == typeof(long))
        {
            return "CAST(";
        }

        return string.Empty;
    }

    protected override string EndCastType(Type type)
    {
        if (type == typeof(decimal))
        {
            return " AS decimal(38, 10))";
        }

        if (type == typeof(long))
        {
            return " AS bigint)";
        }

        return string.Empty;
    }
}
