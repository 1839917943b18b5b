/*
 * Gives the shared query rewrite its SQL Server forms: money and numeric columns are cast to
 * float, and binary columns are turned into hex text.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using System.Data.Common;

namespace ZaldeTec.DataHandlers.QueryModifiers.Implementation
{
    public sealed class MSSQLQueryModifier : QueryModifier
    {
        public MSSQLQueryModifier(AbstractDatabaseHandler databaseHandler, string connectionString, IDbConnectionsFactory connectionsFactory)
            : base(databaseHandler, connectionString, DMSType.MSSQL, connectionsFactory)
        {
        }

        public override string GetCastedStorableDoubleColumnName(string columnName)
        {
            // columnName arrives already quoted from the base class, so it is inserted as is.
            return $"CAST({columnName} as float)";
        }

        public override string GetCastedStorableBinaryColumnName(string columnName)
        {
            // Style 1 of CONVERT renders binary as a hex string with a 0x prefix, which matches
            // the Oracle and Postgres forms.
            return $"CONVERT(varchar(max), {columnName}, 1)";
        }

        public override bool IsNonStorableDoubleColumn(DbColumn dbColumn)
        {
            var dataTypeName = dbColumn.DataTypeName;
            // The provider type name is matched exactly and case-sensitively.
            return dataTypeName switch
            {
                "money" or "numeric" => true,
                _ => false,
            };
        }

        public override bool IsNonStorableBinaryColumn(DbColumn dbColumn)
        {
            // The CLR type is checked first, and the provider type name is only a fallback.
            bool isByteArrayType = dbColumn.DataType == typeof(byte[]);

            if (!isByteArrayType)
            {
                var dataTypeName = dbColumn.DataTypeName;
                isByteArrayType = dataTypeName switch
                {
                    "binary" or "varbinary" or "image" => true,
                    _ => false,
                };
            }

            return isByteArrayType;
        }
    }
}
