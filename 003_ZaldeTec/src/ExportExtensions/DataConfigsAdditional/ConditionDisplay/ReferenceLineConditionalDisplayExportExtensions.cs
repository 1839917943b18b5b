/*
 * Converts a reference line's conditional display entity into its export view through the injected
 * AutoMapper configuration, with no field copied by hand.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ReferenceLineConditionalDisplay = ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay.ReferenceLineConditionalDisplay;
using ReferenceLineConditionalDisplayExportView = ZaldeTec.ViewModels.Application.AppExportModels.ReferenceLineConditionalDisplayExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionDisplay;

public static class ReferenceLineConditionalDisplayExportExtensions
{
    /// <summary>
    /// ReferenceLineExportExtensions calls this only when the reference line has a conditional
    /// display, so the absent case is decided there.
    /// </summary>
    public static ReferenceLineConditionalDisplayExportView Export(this ReferenceLineConditionalDisplay conditionalDisplay, IMapper mapper, ExportSettingsEnum settings = default)
    {
        var exportView = mapper.Map<ReferenceLineConditionalDisplayExportView>(conditionalDisplay);
        return exportView;
    }
}
