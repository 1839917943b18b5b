/*
 * Describes a dashboard item's reference line: an enable flag, a line part holding a value and a
 * mark part holding a title, each with optional string-keyed conditional formats. Line and Mark
 * start as new empty parts.
 */
using ZaldeTec.SerializationTypes.GraphResults.Concrete;

namespace ZaldeTec.SerializationTypes.DashboardItem;

public class ReferenceLineResponse
{
    public required bool IsEnabledCondition { get; set; }
    
    public LinePart Line { get; init; } = new();
    
    public MarkPart Mark { get; init; } = new();

    public class LinePart
    {
        public string? Value {get; set; }
        
        public Dictionary<string, FormatValue>? ConditionalFormating { get; set; }
    }

    public class MarkPart
    {
        public string? Title { get; set; }

        public Dictionary<string, FormatValue>? ConditionalFormating { get; set; }
    }
}
