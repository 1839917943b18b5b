/*
 * Exports mark settings the same way as line settings: the view is mapped first, and then the
 * conditional formats are exported one by one into a new list.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;
using MarkSettings = ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines.MarkSettings;
using MarkSettingsExportView = ZaldeTec.ViewModels.Application.AppExportModels.MarkSettingsExportView;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ReferenceLines;

public static class MarkSettingsExportExtensions
{
    public static MarkSettingsExportView Export(this MarkSettings markSettings, IMapper mapper, ExportSettingsEnum settings = default)
    {
        // The ConditionalFormats assignment follows this call, so the profile's value for that
        // property never survives.
        var exportView = mapper.Map<MarkSettingsExportView>(markSettings);

        // map conditional formatting
        exportView.ConditionalFormats = markSettings.ConditionalFormats.Select(s => s.Export(mapper, settings)).ToList();

        return exportView;
    }
}
