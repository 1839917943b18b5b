/*
 * Name and value pair for a data source parameter. Unlike its siblings it does not declare
 * IImportable, though it has the same Import shape over AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DataSourceParameterExportView
{
    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; }


    public DataSourceParameter Import(IMapper mapper)
    {
        return mapper.Map<DataSourceParameter>(this);
    }
}
