/*
 * Wraps the totals function list under a top-level data key.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard;

public class TotalsFunctionsResponse
{
    [JsonPropertyName("data")] public List<TotalsFunctionsRecord> Data { get; set; }
}
