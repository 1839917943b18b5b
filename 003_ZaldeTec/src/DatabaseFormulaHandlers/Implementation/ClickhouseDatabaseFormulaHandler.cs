/*
 * Supplies the ClickHouse spelling of the SQL pieces that AbstractDatabaseFormulaHandler
 * overrides, mostly as opening and closing fragments that are written around an operand. For
 * example, StartToDecimal, then x, then EndToDecimal gives toFloat64(x). The conversions map onto
 * ClickHouse functions such as toDate, toInt64 and parseDateTimeBestEffortOrNull. The UTC endings
 * add a time-zone argument before the closing parenthesis.
 */
using System;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;

namespace ZaldeTec.DatabaseFormulaHandlers.Implementation;

public class ClickhouseDatabaseFormulaHandler : AbstractDatabaseFormulaHandler, IDatabaseFormulaHandler
{
    public ClickhouseDatabaseFormulaHandler(DatabaseSettings databaseSettings)
        : base(databaseSettings)
    {
    }

    /// <summary>
    /// A new ClickHouseExpressionBuilder is built on every read of this property, so no caller
    /// shares an instance.
    /// </summary>
    public override SqlExpressionBuilder ExpressionBuilder => new ClickHouseExpressionBuilder();

    protected override string StartToDecimal()
    {
        return "toFloat64(";
    }

    protected override string EndToDecimal()
    {
        return ")";
    }

    protected override string StartToString()
    {
        return $"toString(";
    }

    protected override string EndToString()
    {
        return ")";
    }

    protected override string AssumeNotNull()
    {
        return $"assumeNotNull(";
    }

    protected override string CheckForZeroDivisionStart()
    {
        return $" if (";
    }

    /// <summary>
    /// With divisor b written after CheckForZeroDivisionStart and expression a / b, the result is "
    /// if (b  == 0,NULL, a / b)". Dividing by zero therefore gives NULL instead of a result.
    /// </summary>
    protected override string CheckForZeroDivisionEnd(string expression)
    {
        return $"  == 0,NULL, {expression})";
    }

    protected override string IsNull(string field)
    {
        return " isNull(" + field + ") ";
    }

    /// <summary>
    /// ClickHouse uses numeric 0 here as the false value, where the PostgreSQL handler writes the
    /// literal false.
    /// </summary>
    protected override string DefaultIsNullValue => $" 0 ";

    protected override string StartIsNull()
    {
        return $" isNull(";
    }

    protected override string EndIsNull()
    {
        return $") ";
    }

    protected override string CastToDateRepresentation(string date)
    {
        return GetCastedStatementRepresentation(date, DataSetFieldDataType.DateTime, DataSetFieldDataType.String);
    }

    protected override string CastToDateTimeRepresentation(string dateTime)
    {
        return GetCastedStatementRepresentation(dateTime, DataSetFieldDataType.Date, DataSetFieldDataType.String);
    }

    protected override string StartDateFunction()
    {
        return $" formatDateTimeInJodaSyntax(";
    }

    protected override string TodayFunction()
    {
        return $"today()";
    }

    protected override string StartToDate()
    {
        return $"toDate(";
    }

    protected override string StartToDateTime()
    {
        return $"toDateTime(";
    }

    /// <summary>
    /// Unlike toDateTime, this parser returns NULL for text it cannot read instead of raising an
    /// error.
    /// </summary>
    protected override string StartTryToDateTime()
    {
        return "parseDateTimeBestEffortOrNull(";
    }

    protected override string IntervalFunction()
    {
        return $" INTERVAL ";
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
    /// Passes the time zone as a second argument, so toDateTime(x followed by this gives
    /// toDateTime(x, 'UTC').
    /// </summary>
    protected override string EndToDateTimeUtc()
    {
        return $", 'UTC')";
    }

    protected override string EndToDateUtc()
    {
        return $", 'UTC')";
    }

    protected override string StartToInt32OrNull()
    {
        return $"toInt32OrNull(";
    }

    protected override string StartToInt64()
    {
        return $"toInt64(";
    }

    protected override string EndToInt()
    {
        return ")";
    }

    protected override string StartNow()
    {
        return $"now(";
    }

    protected override string EndNow()
    {
        return ")";
    }

    /// <summary>
    /// Only decimal and long get a wrapper, and every other type gives an empty string, leaving the
    /// operand unwrapped. EndCastType must be given the same type so the parentheses stay balanced.
    /// </summary>
    protected override string StartCastType(Type type)
    {
        if (type == typeof(decimal))
        {
            return "toFloat64(";
        }

        if (type == typeof(long))
        {
            return $"toInt64(";
        }

        return string.Empty;
    }

    protected override string EndCastType(Type type)
    {
        if (type == typeof(decimal))
        {
            return ")";
        }

        if (type == typeof(long))
        {
            return ")";
        }

        return string.Empty;
    }
}
