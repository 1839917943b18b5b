/*
 * Holds one dashboard variable override for the external response: an integer Id and an optional
 * string Value.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardVariableOverrideResponse
{
    public int Id { get; init; }

    public string? Value { get; init; }
}
