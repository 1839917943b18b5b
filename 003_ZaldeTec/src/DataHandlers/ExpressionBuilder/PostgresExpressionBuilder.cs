/*
 * Adapts the generic builder to PostgreSQL: ILIKE for case-insensitive matching, :: casts to text,
 * int and boolean, and explicit NULLS FIRST/LAST in sort order. It also supplies the IS NULL
 * joining fragments that the base leaves unimplemented. GetPreparedInsertExpressionValues turns
 * raw cell strings into typed literals for INSERT text, and checks numbers and booleans through
 * ToPlainLiteral before inlining them.
 */
using System.Globalization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes;

namespace ZaldeTec.DataHandlers.ExpressionBuilder;

public sealed class PostgresExpressionBuilder : SqlExpressionBuilder, ICaseInsensitiveLikeOperationProvider,
    IConvertableToString
{
    public Expr Field(string schema, string fieldName)
    {
        return Expr($"{Field(schema)}.{Field(fieldName)}");
    }

    public Expr ILike(Expr left, Expr right)
    {
        return Expr($"{left} ILIKE {right}");
    }

    public Expr NotILike(Expr left, Expr right)
    {
        return Expr($"{left} NOT ILIKE {right}");
    }

    public Expr ToStringFormated(Expr expr, string format)
    {
        return Expr($"to_char({expr}, {String(format)})");
    }

    public Expr ToString(Expr expr)
    {
        return Expr($"CAST({expr} AS text)");
    }

    public Expr ConvertToString(Expr expr)
    {
        return ToString(expr);
    }

    private Expr AsInt(Expr expr)
    {
        return Expr($"{expr}::int");
    }

    private Expr AsBool(Expr expr)
    {
        return Expr($"{expr}::boolean");
    }

    public override Expr CastToString(string argument, bool needAlias = false)
    {
        string aliasPart = needAlias ? QueryConstructionHelper.AddWhiteSpaces("AS") + argument : string.Empty;

        return Expr($"{argument}::text{aliasPart}");
    }

    public override List<string> GetPreparedInsertExpressionValues(List<QueryFieldData> fieldData, IList<string> values)
    {
        // Rewrites the entries of values in place and returns a copy of the list. fieldData must
        // hold at least values.Count entries, and a type with no case below keeps its text as
        // given.
        for (int i = 0; i < values.Count; i++)
        {
            DataSetFieldDataType type = fieldData[i].DataType;

            switch (type)
            {
                case DataSetFieldDataType.String:
                    // Only null becomes SQL null here, so an empty string stays ''. NUL characters
                    // are stripped because PostgreSQL text values cannot hold them.
                    values[i] = values[i] == null
                        ? "null"
                        : "'" + values[i].Replace("\0", "").Replace("'", "''") + "'";
                    break;

                case DataSetFieldDataType.Numeric:
                case DataSetFieldDataType.Boolean:
                    values[i] = string.IsNullOrEmpty(values[i])
                        ? "null"
                        : ToPlainLiteral(values[i].Replace(",", "."));
                    break;

                case DataSetFieldDataType.DateTime:
                    values[i] = string.IsNullOrEmpty(values[i])
                        ? "null"
                        : "timestamp '" + System.DateTime.Parse(values[i]).ToString("s") +
                          "'";
                    break;

                case DataSetFieldDataType.Date:
                    values[i] = string.IsNullOrEmpty(values[i])
                        ? "null"
                        : "'" + System.DateTime.Parse(values[i]).ToString("s") + "'::date";
                    break;

                case DataSetFieldDataType.Time:
                    values[i] = string.IsNullOrEmpty(values[i]) ? "null" : "'" + values[i].Replace("'", "''") + "'::time";
                    break;

                // Index column values are inlined without quoting.
                case DataSetFieldDataType.IndexColumn:
                    values[i] = string.IsNullOrEmpty(values[i]) ? "null" : values[i];
                    break;
            }
        }

        return values.ToList();
    }

    private static string ToPlainLiteral(string value)
    {
        // Once the value parses it is returned exactly as written and inlined as is. bool.TryParse
        // accepts true or false in any letter case.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ||
            bool.TryParse(value, out _))
        {
            return value;
        }

        throw new FormatException($"'{value}' is not a number or boolean value.");
    }

    protected override string GetSortNullsPart(ConfigSortType sortType)
    {
        // Through GetSortOrderPart, Desc combined with a null sort of Asc yields "Desc NULLS
        // FIRST".
        return sortType == ConfigSortType.Asc ? "NULLS FIRST" : "NULLS LAST";
    }

    protected override string OrIsNull()
    {
        return " IS NULL OR ";
    }

    protected override string AndIsNull()
    {
        return " IS NULL AND ";
    }

    public override Expr MinBool(string argument)
    {
        // PostgreSQL has no MIN or MAX for boolean, so the value is aggregated as int and cast
        // back. For example, flag gives MIN(flag::int)::boolean.
        return AsBool(base.MinBool(AsInt(Expr(argument))));
    }

    public override Expr MaxBool(string argument)
    {
        return AsBool(base.MaxBool(AsInt(Expr(argument))));
    }
}
