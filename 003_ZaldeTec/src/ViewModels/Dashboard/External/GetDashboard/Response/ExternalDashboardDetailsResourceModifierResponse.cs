/*
 * Immutable record for a dashboard's access modifiers: a Self value, plus Children and Parent,
 * which are left out of serialized JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardDetailsResourceModifierResponse
{
    public string Self { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, string> Children { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Parent { get; init; }
}
