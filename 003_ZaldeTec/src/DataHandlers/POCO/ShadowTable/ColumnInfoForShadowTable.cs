/*
 * Value-equal record naming one column by schema, table and name, with its data type.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.DataHandlers.POCO.ShadowTable
{
    public sealed record ColumnInfoForShadowTable(string SchemaName, string TableName, string ColumnName, DataSetFieldDataType ColumnDataType);
}
