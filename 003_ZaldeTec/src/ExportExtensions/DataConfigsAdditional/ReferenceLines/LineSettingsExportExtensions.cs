/*
 * Exports line settings: AutoMapper fills the view, and then each conditional format is exported
 * individually and the results replace the mapped collection.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;
using LineSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines.LineSettings;
using LineSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.LineSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ReferenceLines;

public static class LineSettingsExportExtensions
{
    public static LineSettingsExportView Export(this LineSettings lineSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // Mapping happens first, so the ConditionalFormats assignment below overwrites the
        // profile's value for that property.
        var exportView = mapper.Map<LineSettingsExportView>(lineSettings);

        // map conditional formatting
        exportView.ConditionalFormats = lineSettings.ConditionalFormats.Select(s => s.Export(mapper, settings)).ToList();

        return exportView;
    }
}
