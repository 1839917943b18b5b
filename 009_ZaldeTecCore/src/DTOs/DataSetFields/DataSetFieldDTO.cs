/*
 * Immutable value record for one dataset column: its name, alias and data type, plus the owning
 * dataset's Id, name, ETL table type and data source Id.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.DTOs.DataSetFields;

public readonly record struct DataSetFieldDTO(
    int                 Id,
    int                 DataSetId,
    string              ColumnName,
    string              ColumnAlias,
    DataSetFieldDataType DataType,
    string              DataSetName,
    EtlTableType        EtlTableType,
    int                 DataSourceId
);
