/*
 * Immutable description of one dataset column for incremental loading: its dataset, data type,
 * name and an optional untyped MaxValue.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Models;

namespace ZaldeTec.DataHandlers.IncrementalLoad.POCO;

public readonly record struct DataSetFieldMetaInfo
{
    public required DataSet DataSet { get; init; }
    public required DataSetFieldDataType ColumnType { get; init; }
    public required string ColumnName { get; init; }
    public object? MaxValue { get; init; }
}
