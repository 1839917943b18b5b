/*
 * Describes the line part of a reference line: a type, a colour, an optional value field and
 * conditional formats. It exports by mapping itself and then exporting each format.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;

public sealed class LineSettings : IExportable<LineSettingsExportView>
{
    public int Id { get; set; }

    public int ReferenceLineId { get; set; }

    public ReferenceLine ReferenceLine { get; set; }

    /// <summary>
    /// Type and Color are init-only, so they can be set only when the object is created.
    /// </summary>
    public string Type { get; init; }

    public string Color { get; init; }

    public DashboardItemField ValueField { get; set; }

    public int? ValueFieldId { get; set; }

    public ICollection<LineSettingsConditionalFormat> ConditionalFormats { get; set; }

    public LineSettingsExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        var result = mapper.Map<LineSettingsExportView>(this);
        // Replaces whatever the mapper produced for the formats with each format's own export.
        // ConditionalFormats must be loaded, since it is enumerated with no null check.
        result.ConditionalFormats = ConditionalFormats.Select(s => s.Export(mapper, settings)).ToList();
        return result;
    }
}
