/*
 * Links a filter bookmark to a dimension filter, and builds its export view by hand, exporting the
 * nested filter as part of it.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.Filters;

public sealed class FilterBookmarkLink : IExportable<FilterBookmarkLinkExportView>
{
    public int Id { get; set; }

    public int FilterBookmarkId { get; set; }

    public FilterBookmark FilterBookmark { get; set; }

    public int FilterId { get; set; }

    public DimensionFilter Filter { get; set; }

    public FilterBookmarkLinkExportView Export(AutoMapper.IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        // Only the bookmark id and the exported filter are copied. Filter must be loaded before
        // this call, because it is dereferenced with no null check.
        return new FilterBookmarkLinkExportView
        {
            FilterBookmarkId = FilterBookmarkId,
            Filter = Filter.Export(mapper, settings)
        };
    }
}
