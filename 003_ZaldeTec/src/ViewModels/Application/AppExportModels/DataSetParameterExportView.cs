/*
 * Name and value pair for a data set parameter, read from JSON and mapped by AutoMapper into a
 * DataSetParameter entity.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DataSetParameterExportView : IImportable<DataSetParameter>
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; }


    public DataSetParameter Import(IMapper mapper)
    {
        return mapper.Map<DataSetParameter>(this);
    }
}
