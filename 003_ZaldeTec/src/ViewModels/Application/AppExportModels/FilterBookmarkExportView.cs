using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a filter bookmark (of an application or of one of its dashboards). Import goes
/// through AutoMapper, which leaves the id unset; the importer sets owner and new ids.
/// </summary>
public sealed class FilterBookmarkExportView : IImportable<Database.Entities.FilterBookmark>
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("dashboardId")]
    public int DashboardId { get; set; }

    [JsonPropertyName("applicationId")]
    public int ApplicationId { get; set; }

    [JsonPropertyName("isAnalyticalNote")]
    public bool IsAnalyticalNote { get; set; }

    public Database.Entities.FilterBookmark Import(IMapper mapper)
    {
        return mapper.Map<Database.Entities.FilterBookmark>(this);
    }
}
