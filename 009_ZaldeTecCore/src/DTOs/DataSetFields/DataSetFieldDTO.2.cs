/*
 * Read-only value record of one data set column with its optional alias, data type, owning set and
 * source.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Models.DataSets;

namespace ZaldeTec.Core.DTOs.DataSetFields;

public readonly record struct DataSetFieldDTO(
    int Id, 
    int DataSetId, 
    string ColumnName, 
    string? ColumnAlias, 
    DataSetFieldDataType DataType,
    string DataSetName,
    EtlTableType EtlTableType,
    int DataSourceId
    );
