/*
 * Data set in export form, with its parameters, fields and transformations as nested export lists,
 * plus a type and a direct flag. Import builds the entity by hand rather than through AutoMapper.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DataSetExportView : IImportable<Database.Entities.DataSet>
{
    [System.ComponentModel.DataAnnotations.Required]
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [System.ComponentModel.DataAnnotations.Required]
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("description")]
    public string Description { get; set; }

    [JsonPropertyName("parameters")]
    public List<DataSetParameterExportView> ParameterViews { get; set; }

    [JsonPropertyName("fields")]
    public List<DataSetFieldExportView> FieldViews { get; set; }

    [JsonPropertyName("transformations")]
    public List<DataSetTransformationExportView> TransformationViews { get; set; }
    /// <summary>
    /// Type has no JsonPropertyName, so its JSON name comes from the serializer options.
    /// </summary>
    public EtlTableType Type { get; set; }
    [JsonPropertyName("isDirect")]
    public bool IsDirect { get; set; }


    /// <summary>
    /// Only Description, Type and IsDirect come from this object. Id, Name and the three nested
    /// lists are not read here, the entity's collections start empty, and CreateDate is set to the
    /// import time in UTC.
    /// </summary>
    public Database.Entities.DataSet Import(IMapper mapper)
    {
        return new Database.Entities.DataSet
        {
            CreateDate = DateTime.UtcNow,
            Description = Description,
            Parameters = new List<DataSetParameter>(),
            Fields = new List<DataSetField>(),
            DataSetTransformations = new List<DataSetTransformation>(),
            Type = Type,
            IsDirect = IsDirect
        };
    }
}
