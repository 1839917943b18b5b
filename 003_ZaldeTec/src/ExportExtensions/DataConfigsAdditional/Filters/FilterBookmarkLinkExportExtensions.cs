/*
 * Builds a filter bookmark link view by hand, copying the bookmark id and exporting the linked
 * filter through that filter's own Export extension.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using FilterBookmarkLink = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.FilterBookmarkLink;
using FilterBookmarkLinkExportView = ZaldeTec.ViewModels.Application.AppExportModels.FilterBookmarkLinkExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;

public static class FilterBookmarkLinkExportExtensions
{
    /// <summary>
    /// The mapper and settings are passed on to the filter's export, so nested filter output
    /// follows the same settings.
    /// </summary>
    public static FilterBookmarkLinkExportView Export(this FilterBookmarkLink link, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return new FilterBookmarkLinkExportView
        {
            FilterBookmarkId = link.FilterBookmarkId,
            Filter = link.Filter.Export(mapper, settings)
        };
    }
}
