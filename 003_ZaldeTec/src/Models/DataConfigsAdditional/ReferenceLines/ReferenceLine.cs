/*
 * A reference line on a dashboard item, with a key, an axis and a sort order. It owns one line
 * setting, one mark setting and an optional conditional display, and its export maps the line and
 * then exports each child over the mapped result.
 */
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;

public sealed class ReferenceLine : IExportable<ReferenceLineExportView>
{
    public int Id { get; set; }

    public DashboardItem DashboardItem { get; set; }

    public int DashboardItemId { get; set; }

    public string Key { get; set; }

    public string Axis { get; set; }

    public int SortOrder { get; set; }

    public bool IsConditionalDisplayEnabled { get; set; }

    public LineSettings Line { get; set; }

    public MarkSettings Mark { get; set; }

    public ReferenceLineConditionalDisplay ConditionalDisplay { get; set; }

    public ReferenceLineExportView Export(IMapper mapper, ExportSettingsEnum settings = ExportSettingsEnum.None)
    {
        var result = mapper.Map<ReferenceLineExportView>(this);
        // Line and Mark are exported with no null check, so both must be loaded before Export is
        // called.
        result.Line = Line.Export(mapper, settings);
        result.Mark = Mark.Export(mapper, settings);
        // ConditionalDisplay is optional; when it is absent, the value the mapper set is kept.
        if (ConditionalDisplay != null)
        {
            result.ConditionalDisplay = ConditionalDisplay.Export(mapper, settings);
        }
        return result;
    }
}
