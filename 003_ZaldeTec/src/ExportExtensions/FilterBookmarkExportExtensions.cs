/*
 * Converts a filter bookmark entity into its export view with one AutoMapper call, so the mapping
 * profile decides all exported fields.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using FilterBookmark = ZaldeTec.Database.Entities.FilterBookmark;
using FilterBookmarkExportView = ZaldeTec.ViewModels.Application.AppExportModels.FilterBookmarkExportView;

namespace ZaldeTec.ExportExtensions;

public static class FilterBookmarkExportExtensions
{
    /// <summary>
    /// The mapped view is returned directly.
    /// </summary>
    public static FilterBookmarkExportView Export(this FilterBookmark filterBookmark, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return mapper.Map<FilterBookmarkExportView>(filterBookmark);
    }
}
