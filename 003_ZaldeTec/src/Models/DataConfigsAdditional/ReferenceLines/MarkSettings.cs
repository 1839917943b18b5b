/*
 * Holds the display settings for the mark of a reference line: title, position, font, colours,
 * number format, suffix and decimal places, plus conditional formats and an optional field linked
 * to the title. It exports by mapping itself and then exporting each format.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;

public class MarkSettings : IExportable<MarkSettingsExportView>
{
    public int Id { get; set; }

    public int ReferenceLineId { get; set; }

    public ReferenceLine ReferenceLine { get; set; }

    public bool Enabled { get; set; }

    public string Title { get; set; }

    public bool TitleEnabled { get; set; }

    public DashboardItemField ConditionalTitleField { get; set; }

    /// <summary>
    /// Null when no field is linked for a conditional title.
    /// </summary>
    public int? ConditionalTitleFieldId { get; set; }

    public string Position { get; set; }

    public string Font { get; set; }

    public int FontSize { get; set; }

    public string FontColor { get; set; }

    public string BackgroundColor { get; set; }

    public bool BackgroundEnabled { get; set; }

    public string Format { get; set; }

    public string Suffix { get; set; }

    public int DecimalPlaces { get; set; }

    public ICollection<MarkSettingsConditionalFormat> ConditionalFormats { get; set; }

    public MarkSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        var result = mapper.Map<MarkSettingsExportView>(this);
        // The mapped ConditionalFormats are overwritten by each format's own Export, which gets
        // the same mapper and settings. The collection must be loaded, since it is enumerated
        // directly.
        result.ConditionalFormats = ConditionalFormats.Select(s => s.Export(mapper, settings)).ToList();
        return result;
    }
}
