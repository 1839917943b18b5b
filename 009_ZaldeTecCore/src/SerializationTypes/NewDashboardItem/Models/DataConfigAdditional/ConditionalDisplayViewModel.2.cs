/*
 * Carries a conditional-display expression, stored in JSON under the name "formula".
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class ConditionalDisplayViewModel
{
    [JsonPropertyName("formula")]
    public string Source { get; set; }
}
