/*
 * Record that pairs a formula with its id, title and SQL-mode flag. Every member must be set when
 * the record is created.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Formula;

public record FormulaWithIdViewModel
{
    [JsonPropertyName("value_formula_id")]
    public required int Id { get; set; }
    
    [JsonPropertyName("value_formula")]
    public required string Formula { get; set; }
    
    public required string Title { get; set; }

    public required bool IsSqlMode { get; set; }
}
