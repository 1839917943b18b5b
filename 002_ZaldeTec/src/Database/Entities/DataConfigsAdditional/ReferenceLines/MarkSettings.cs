/*
 * Label of a reference line: enabled flag, title text or a conditional title field, position,
 * font, colors, background, number format, suffix, decimal places and conditional formats.
 */
using ZaldeTec.Database.Entities.DataConfigs;
using Expression = System.Linq.Expressions.Expression;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;

public sealed class MarkSettings
{
    public int Id { get; set; }

    public int ReferenceLineId { get; set; }
    public ReferenceLine ReferenceLine { get; set; }

    public bool Enabled { get; set; }
    public string Title { get; set; }

    public bool TitleEnabled { get; set; }
    public DashboardItemField ConditionalTitleField { get; set; }
    /// <summary>
    /// Nullable key, so the conditional title field is optional; Title remains a plain string
    /// alongside it.
    /// </summary>
    public int? ConditionalTitleFieldId { get; set; }

    public string Position { get; set; }
    public string Font { get; set; }
    /// <summary>
    /// FontSize and DecimalPlaces are non-nullable ints and default to 0 when unset.
    /// </summary>
    public int FontSize { get; set; }
    public string FontColor { get; set; }
	public string BackgroundColor { get; set; }
	public bool BackgroundEnabled { get; set; }
	
	public string Format { get; set; }
    public string Suffix { get; set; }

    public int DecimalPlaces { get; set; }
	
    public ICollection<ConditionalFormats.MarkSettingsConditionalFormat> ConditionalFormats { get; set; }
}
