/*
 * Converts a user filter entity into its export view with a single AutoMapper call, so the
 * configured mapping governs every field.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using UserFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.UserFilter;
using UserFilterExportView = ZaldeTec.ViewModels.Application.AppExportModels.UserFilterExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.Filters;

public static class UserFilterExportExtensions
{
    /// <summary>
    /// The mapped result is returned without changes.
    /// </summary>
    public static UserFilterExportView Export(this UserFilter userFilter, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<UserFilterExportView>(userFilter);
        return exportView;
    }
}
