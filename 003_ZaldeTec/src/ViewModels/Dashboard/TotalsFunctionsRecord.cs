/*
 * Pairs a numeric id with a totals function name.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard;

public class TotalsFunctionsRecord
{
    [JsonPropertyName("id")] public int Id { get; set; }
    
    [JsonPropertyName("function")] public string Function { get; set; }
}
