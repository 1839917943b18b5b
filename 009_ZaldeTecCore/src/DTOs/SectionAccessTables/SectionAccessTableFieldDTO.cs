/*
 * Holds one field of a section access table: its Id, column name and alias, data type, and
 * EtlTableId.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.DTOs.SectionAccessTables;

public class SectionAccessTableFieldDTO
{
    public int Id { get; init; }

    public string ColumnName { get; init; }

    public string ColumnAlias { get; init; }

    public DataSetFieldDataType DataType { get; init; }

    public int EtlTableId { get; init; }
}
