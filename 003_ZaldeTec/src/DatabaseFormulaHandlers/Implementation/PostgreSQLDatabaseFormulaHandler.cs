/*
 * Supplies the PostgreSQL spelling of the SQL pieces that AbstractDatabaseFormulaHandler
 * overrides. Many conversions here are postfix casts such as ::decimal, ::text or ::date, so the
 * opening fragment is empty or a bare parenthesis, and the type goes into the closing fragment.
 * Date conversions go through to_timestamp, and zero division is guarded with CASE WHEN. It also
 * asks the configured PostgreSQL data warehouse, through Npgsql, which decimal separator the
 * server uses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Extensions;
using ZaldeTec.DataHandlers.ExpressionBuilder;

namespace ZaldeTec.DatabaseFormulaHandlers.Implementation;


public class PostgreSQLDatabaseFormulaHandler : AbstractDatabaseFormulaHandler, IDatabaseFormulaHandler
{
    public PostgreSQLDatabaseFormulaHandler(DatabaseSettings databaseSettings) : base(databaseSettings)
    {
    }

    public override SqlExpressionBuilder ExpressionBuilder => new PostgresExpressionBuilder();

    /// <summary>
    /// Empty because decimal conversion is a postfix cast: x followed by EndToDecimal gives
    /// x::decimal.
    /// </summary>
    protected override string StartToDecimal()
    {
        return $"";
    }

    protected override string EndToDecimal()
    {
        return $"::decimal";
    }

    protected override string StartToString()
    {
        // The parenthesis makes the ::text cast apply to the whole expression; without it, a +
        // b::text would cast only b.
        return $"(";
    }

    protected override string EndToString()
    {
        return $")::text";
    }

    protected override string StartToDateTime()
    {
        return $"to_timestamp(";
    }

    protected override string StartToDate()
    {
        return $"to_timestamp(";
    }

    protected override string EndToDate()
    {
        // StartToDate, then x, then this gives to_timestamp(x)::date, which drops the time of day.
        return $")::date";
    }

    protected override string EndToDateTime()
    {
        return ")";
    }

    protected override string EndToDateTimeUtc()
    {
        return ")";
    }

    protected override string EndToDateUtc()
    {
        return ")";
    }

    /// <summary>
    /// PostgreSQL has no OrNull parser: bad text raises an error instead of giving NULL.
    /// </summary>
    protected override string StartTryToDateTime()
    {
        return $"to_timestamp(";
    }

    /// <summary>
    /// Formats a date with a pattern, to_char(date, pattern); EndToDateTime closes it.
    /// </summary>
    protected override string StartDateFunction()
    {
        return $" to_char(";
    }

    protected override string TodayFunction()
    {
        return $"current_date";
    }

    /// <summary>
    /// Followed by the amount and the unit (EndInterval), as in INTERVAL '3' day.
    /// </summary>
    protected override string IntervalFunction()
    {
        return $" INTERVAL ";
    }

    /// <summary>
    /// PostgreSQL has no OrNull cast: text that is not a number raises an error.
    /// </summary>
    protected override string StartToInt32OrNull()
    {
        return $"CAST(";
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

    protected override string StartNow()
    {
        return $"now(";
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

    protected override string CheckForZeroDivisionEnd(string expression)
    {
        // With divisor b written after CheckForZeroDivisionStart and expression a / b, this gives
        // " CASE WHEN b  = 0 THEN NULL ELSE (a / b)::float8 END", so a zero divisor yields NULL
        // and any other result is a float8.
        return $"  = 0 THEN NULL ELSE ({expression})::float8 END";
    }

    protected override string IsNull(string field)
    {
        return " (" + field + ") is null";
    }

    /// <summary>
    /// PostgreSQL has a boolean literal, so false is written directly.
    /// </summary>
    protected override string DefaultIsNullValue => $" false ";

    protected override string StartIsNull()
    {
        return $"(";
    }

    protected override string EndIsNull()
    {
        return $")  is null";
    }

    protected override string StartCastType(Type type)
    {
        if (type == typeof(decimal))
        {
            return "(";
        }

        if (type == typeof(long))
        {
            return $"(";
        }

        return string.Empty;
    }

    /// <summary>
    /// Paired with StartCastType: decimal gives (x)::numeric, long gives (x)::integer, and any
    /// other type leaves the operand as written.
    /// </summary>
    protected override string EndCastType(Type type)
    {
        if (type == typeof(decimal))
        {
            return ")::numeric";
        }

        if (type == typeof(long))
        {
            return ")::integer";
        }

        return string.Empty;
    }

    /// <summary>
    /// Opens a new connection for each call, runs a single scalar query, and closes the connection
    /// again. When no connection string is configured, it returns "." without contacting the
    /// database.
    /// </summary>
    protected override async Task<string> GetDbDecimalSeparatorAsync(CancellationToken cToken = default)
    {
        string conn = this.GetDataWarehouseConnectionString();
        if (string.IsNullOrEmpty(conn))
        {
            return ".";
        }
        await using var connection = new NpgsqlConnection(conn);

        try
        {
            await connection.OpenAsync(cToken);
            // to_number reads '1.000,56' with the locale-dependent group (G) and decimal (D)
            // marks. The CASE returns '.' when the text of the parsed result contains a dot, and
            // ',' otherwise.
            var query =
                "SELECT CASE WHEN position('.' in NUM::text) > 0 THEN '.' ELSE ',' END FROM (select to_number('1.000,56', '9G999D99')) as NUM;";
            await using var command = new NpgsqlCommand(query, connection);
            var result = (string)await command.ExecuteScalarAsync(cToken);
            return result;
        }
        catch
        {
            throw;
        }
        finally
        {
            // Runs whether the query succeeds or throws, so the connection is closed before the
            // await using disposal.
            await connection.CloseAsync();
        }
    }

    private string GetDataWarehouseConnectionString()
    {
        // Takes the PostgreSQL data warehouse entry from the settings; a null or empty result
        // makes GetDbDecimalSeparatorAsync fall back to ".".
        return DatabaseSettings.GetDataWarehouseConnectionString(DataSourceType.PostgreSQL);
    }
}
