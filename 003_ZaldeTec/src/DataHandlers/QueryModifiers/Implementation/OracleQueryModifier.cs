/*
 * Gives the shared query rewrite its Oracle forms: columns read as decimal are cast to
 * BINARY_DOUBLE, and RAW, LONG RAW and BLOB columns become 0x-prefixed hex text.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Infrastructure.Helpers;
using System.Data.Common;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.DataHandlers.QueryModifiers.Implementation
{
    public sealed class OracleQueryModifier : QueryModifier
    {
        public OracleQueryModifier(AbstractDatabaseHandler databaseHandler, string connectionString, IDbConnectionsFactory connectionsFactory)
            : base(databaseHandler, connectionString, DMSType.Oracle, connectionsFactory)
        {
        }

        public override string GetCastedStorableDoubleColumnName(string columnName)
        {
            // Built from the SQLKeyword CAST and AS tokens around the quoted name and
            // BINARY_DOUBLE.
            return $"{SQLKeyword.CAST}({columnName} {SQLKeyword.AS} BINARY_DOUBLE)";
        }

        public override string GetCastedStorableBinaryColumnName(string columnName)
        {
            // RAWTOHEX yields hex digits without a prefix, so '0x' is concatenated in front to
            // match the other dialects.
            return $"'0x' || RAWTOHEX({columnName})";
        }

        public override bool IsNonStorableDoubleColumn(DbColumn dbColumn)
        {
            // Only the CLR type is tested, so every column the provider reports as decimal is
            // cast, whatever its declared precision.
            return dbColumn.DataType == typeof(decimal);
        }

        public override bool IsNonStorableBinaryColumn(DbColumn dbColumn)
        {
            // Byte arrays are caught by CLR type first, then by provider type name.
            bool isByteArrayType = dbColumn.DataType == typeof(byte[]);

            if (!isByteArrayType)
            {
                var dataTypeName = dbColumn.DataTypeName;
                isByteArrayType = dataTypeName switch
                {
                    "RAW" or "LONG RAW" or "BLOB" => true,
                    _ => false,
                };
            }

            return isByteArrayType;
        }
    }
}
