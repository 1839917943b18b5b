/*
 * Exports a LineSettingsConditionalFormat by mapping it with AutoMapper and then replacing the
 * mapped Rules with a list of rules exported one by one, passing the same mapper and settings
 * down.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.ExportExtensions.DataConfigsAdditional.ConditionalFormats;

public static class LineSettingsConditionalFormatExportExtensions
{
    public static LineSettingsConditionalFormatExportView Export(this LineSettingsConditionalFormat lineSettingsConditionalFormat,
                                                                 IMapper mapper,
                                                                 ExportSettingsEnum settings = ExportSettingsEnum.Default)
    {
        var exportView = mapper.Map<LineSettingsConditionalFormatExportView>(lineSettingsConditionalFormat);

        // Rules is dereferenced directly, so the entity's Rules must be loaded and non-null before
        // calling; Select keeps the rules in their original order.
        exportView.Rules = lineSettingsConditionalFormat.Rules
                                                        .Select(s => s.Export(mapper, settings))
                                                        .ToList();
        return exportView;
    }
}
