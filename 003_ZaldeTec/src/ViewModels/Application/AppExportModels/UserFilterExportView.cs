using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a user's saved filter of an application. Import goes through AutoMapper; the
/// importer then sets the new application id.
/// </summary>
public sealed class UserFilterExportView : IImportable<UserFilter>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("filterId")]
    public int FilterId { get; set; }

    [JsonPropertyName("filter")]
    public DimensionFilterExportView Filter { get; set; }

    [JsonPropertyName("userId")]
    public string UserId { get; set; }

    public UserFilter Import(IMapper mapper)
    {
        return mapper.Map<UserFilter>(this);
    }
}
