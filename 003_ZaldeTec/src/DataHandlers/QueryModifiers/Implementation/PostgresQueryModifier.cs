/*
 * Gives the shared query rewrite its PostgreSQL forms: numeric, decimal and money columns are cast
 * to double precision, and byte-array or bytea columns become 0x-prefixed hex text.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using System.Data.Common;

namespace ZaldeTec.DataHandlers.QueryModifiers.Implementation
{
    public sealed class PostgresQueryModifier : QueryModifier
    {
        public PostgresQueryModifier(AbstractDatabaseHandler databaseHandler, string connectionString, IDbConnectionsFactory connectionsFactory)
            : base(databaseHandler, connectionString, DMSType.PGSQL, connectionsFactory)
        {
        }

        public override string GetCastedStorableDoubleColumnName(string columnName)
        {
            // The parentheses keep the :: cast applying to the whole column expression.
            return $"({columnName})::double precision";
        }

        public override string GetCastedStorableBinaryColumnName(string columnName)
        {
            // encode with 'hex' returns digits without a prefix, so '0x' is prepended to match the
            // other dialects.
            return $"'0x' || encode({columnName}, 'hex')";
        }

        public override bool IsNonStorableDoubleColumn(DbColumn dbColumn)
        {
            var dataTypeName = dbColumn.DataTypeName;
            return dataTypeName switch
            {
                "numeric" or "decimal" or "money" => true,
                _ => false,
            };
        }

        public override bool IsNonStorableBinaryColumn(DbColumn dbColumn)
        {
            // Either the CLR type or the bytea type name is enough to flag the column.
            return dbColumn.DataType == typeof(byte[]) || dbColumn.DataTypeName == "bytea";
        }
    }
}
