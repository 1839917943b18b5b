/*
 * Exports a reference line by mapping it and then replacing the line, mark and conditional display
 * parts with the output of their own Export extensions.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionDisplay;
using ReferenceLine = ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines.ReferenceLine;
using ReferenceLineExportView = ZaldeTec.ViewModels.Application.AppExportModels.ReferenceLineExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ReferenceLines;

public static class ReferenceLineExportExtensions
{
    public static ReferenceLineExportView Export(this ReferenceLine referenceLine, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // The mapping runs first, so the three assignments below override whatever the profile set
        // for those properties.
        var exportView = mapper.Map<ReferenceLineExportView>(referenceLine);

        // map line settings & mark settigns
        exportView.Line = referenceLine.Line.Export(mapper, settings);
        // Line and Mark are exported with no null check, unlike ConditionalDisplay below, so both
        // must be present on the entity.
        exportView.Mark = referenceLine.Mark.Export(mapper, settings);

        // conditionalDisplay
        if (referenceLine.ConditionalDisplay != null) exportView.ConditionalDisplay = referenceLine.ConditionalDisplay.Export(mapper, settings);

        return exportView;
    }
}
