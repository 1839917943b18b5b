/*
 * Data set field in export form, carrying its column name and alias, data type and field type.
 * AutoMapper turns it into a DataSetField entity on import, and only Id is marked Required.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DataSetFieldExportView : IImportable<DataSetField>
{
    [System.ComponentModel.DataAnnotations.Required]

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("dataType")]
    public DataSetFieldDataType DataType { get; set; }

    [JsonPropertyName("columnName")]
    public string ColumnName { get; set; }

    [JsonPropertyName("columnAlias")]
    public string ColumnAlias { get; set; }

    [JsonPropertyName("fieldType")]
    public DataSetFieldType FieldType { get; set; }

    public DataSetField Import(IMapper mapper)
    {
        return mapper.Map<DataSetField>(this);
    }
}
