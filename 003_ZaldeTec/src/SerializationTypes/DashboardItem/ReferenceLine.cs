/*
 * Defines a chart reference line, made of a line part and a label mark, each with conditional
 * formats. It also defines a response type of the same outline in which the enable condition
 * becomes a bool, the value and title become strings, and the formats hold FormatValue entries.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.SerializationTypes.DashboardItem;

[Obsolete]
public record ReferenceLine
{
    public string? Axis { get; init; }
    public int? SortOrder { get; init; }
    /// <summary>
    /// With required, every object initializer must set Line and Mark, or the code will not
    /// compile.
    /// </summary>
    public required LinePart Line { get; init; }
    public required MarkPart Mark { get; init; }
    public FormatSetting? IsEnabledCondition { get; init; }
    public bool IsConditionalShowingEnabled { get; init; }

    public class LinePart
    {
        public string? Type { get; init; }
        public string? Color { get; init; }
        /// <summary>
        /// The line's value is a data config property set rather than a literal, and it must be
        /// given at creation.
        /// </summary>
        public required DataConfigItemProperties Value { get; init; }

        /// <summary>
        /// This starts as an empty dictionary and keeps a setter, unlike the init-only members, so
        /// it can be replaced after construction.
        /// </summary>
        public Dictionary<string, FormatSetting> ConditionalFormating { get; set; } = new();
    }

    [Obsolete]
    public class MarkPart
    {
        public bool Enabled { get; init; }
        public string? Title { get; init; }
        public bool TitleEnabled { get; init; }
        public DataConfigItemProperties? ConditionalTitle { get; init; }
        public string? Position { get; init; }
        public string? Font { get; init; }
        public int? FontSize { get; init; }
        public string? FontColor { get; init; }
        public string? BackgroundColor { get; init; }
        public bool BackgroundEnabled { get; init; }
        public string? Format { get; init; }
        public string? Suffix { get; init; }
        public int? DecimalPlaces { get; init; }

        public Dictionary<string, FormatSetting> ConditionalFormating { get; set; } = new();
    }
}

public class ReferenceLineResponse
{
    public required bool IsEnabledCondition { get; set; }
    /// <summary>
    /// Both parts start as empty objects, so a new response has a line and a mark even when only
    /// the flag is set.
    /// </summary>
    public LinePart Line { get; init; } = new();
    public MarkPart Mark { get; init; } = new();

    /// <summary>
    /// This LinePart is a different type from ReferenceLine.LinePart. Inside this class, the short
    /// name refers to this nested type.
    /// </summary>
    public class LinePart
    {
        public string? Value { get; set; }
        /// <summary>
        /// Unlike on the request side, these dictionaries have no default and may be null.
        /// </summary>
        public Dictionary<string, FormatValue>? ConditionalFormating { get; set; }
    }

    public class MarkPart
    {
        public string? Title { get; set; }
        public Dictionary<string, FormatValue>? ConditionalFormating { get; set; }
    }
}
