/*
 * Exports a MarkSettingsConditionalFormat by mapping it with AutoMapper and then replacing the
 * mapped Rules with a list of rules each exported through its own extension, with the same mapper
 * and settings.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;

public static class MarkSettingsConditionalFormatExportExtensions
{
    public static MarkSettingsConditionalFormatExportView Export(this MarkSettingsConditionalFormat markSettingsConditionalFormat,
                                                                 IMapper mapper,
                                                                 ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var exportView = mapper.Map<MarkSettingsConditionalFormatExportView>(markSettingsConditionalFormat);

        // Rules is read without a null check, so it must be loaded and non-null before calling;
        // the exported list keeps the source order.
        exportView.Rules = markSettingsConditionalFormat.Rules
                                                        .Select(s => s.Export(mapper, settings))
                                                        .ToList();

        return exportView;
    }
}
