/*
 * Bundles a dataset, one column's name and type, and that column's maximum value, boxed as object
 * and possibly null.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct DataSetFieldMetaInfo
{
    public required DataSet DataSet { get; init; }

    public required DataSetFieldDataType ColumnType { get; init; }

    public required string ColumnName { get; init; }

    public required object? MaxValue { get; init; }
}
