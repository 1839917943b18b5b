/*
 * Exports a NestedExpressionReference with a single AutoMapper map; no child objects are exported
 * separately.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigs;

public static class NestedExpressionReferenceExportExtensions
{
    /// <summary>
    /// Nested members end up as the AutoMapper configuration for
    /// NestedExpressionReferencesExportView produces them.
    /// </summary>
    public static NestedExpressionReferencesExportView Export(this NestedExpressionReference reference,
                                                              IMapper mapper,
                                                              ExportSettingsEnum settings = ExportSettingsEnum.Default) =>
        mapper.Map<NestedExpressionReferencesExportView>(reference);
}
