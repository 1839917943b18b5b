using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a filter saved in a bookmark. The filter itself travels with the link; the
/// importer creates it when its old id is not mapped yet and then sets the new ids.
/// </summary>
public sealed class FilterBookmarkLinkExportView : IImportable<FilterBookmarkLink>
{
    [JsonPropertyName("filterBookmarkId")]
    public int FilterBookmarkId { get; set; }

    [JsonPropertyName("filter")]
    public DimensionFilterExportView Filter { get; set; }

    public FilterBookmarkLink Import(IMapper mapper)
    {
        return new FilterBookmarkLink
        {
            FilterBookmarkId = FilterBookmarkId,
            FilterId = Filter.Id,
            Filter = Filter.Import(mapper)
        };
    }
}
