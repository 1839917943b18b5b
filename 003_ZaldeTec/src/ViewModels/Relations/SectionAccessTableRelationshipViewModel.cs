using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Relations;

/// <summary>
/// The relationship of a section access table with a data set: one field of each side, in either
/// order (the service finds which of the two belongs to the table).
/// </summary>
public sealed class SectionAccessTableRelationshipViewModel
{
    [JsonPropertyName("left_field_id")]
    public int LeftFieldId { get; set; }

    [JsonPropertyName("right_field_id")]
    public int RightFieldId { get; set; }
}
