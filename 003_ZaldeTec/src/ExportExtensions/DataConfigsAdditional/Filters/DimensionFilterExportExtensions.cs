/*
 * Exports a dimension filter through the static CommonMapper rather than AutoMapper, so the fields
 * it produces follow CommonMapper's own mapping method.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Infrastructure.Mappers;
using DimensionFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.DimensionFilter;
using DimensionFilterExportView = ZaldeTec.ViewModels.Application.AppExportModels.DimensionFilterExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;

public static class DimensionFilterExportExtensions
{
    /// <summary>
    /// The result is produced entirely by CommonMapper.MapToDimensionFilterExportView.
    /// </summary>
    public static DimensionFilterExportView Export(this DimensionFilter filter, IMapper mapper, ExportSettingsEnum settings = default)
    {
        return CommonMapper.MapToDimensionFilterExportView(filter);
    }
}
