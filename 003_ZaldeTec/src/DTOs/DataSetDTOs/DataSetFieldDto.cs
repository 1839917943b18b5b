/*
 * Immutable positional record for one data set column, compared by value.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.DTOs.DataSetDTOs;

public sealed record DataSetFieldDto(
    int Id,
    DataSetFieldDataType DataType,
    string ColumnName,
    string ColumnAlias,
    DataSetFieldType FieldType);
