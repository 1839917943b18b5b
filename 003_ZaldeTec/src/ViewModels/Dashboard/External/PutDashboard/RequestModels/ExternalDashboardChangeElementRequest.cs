using System.Text.Json.Serialization;
using Hangfire.Annotations;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;

/// <summary>
/// <para>
/// Class for representing a changed chart/table element in view data
/// </para>
///
/// <para>
/// 2025/12/02: Initial Version (2025.4.0)
/// </para>
/// </summary>
public sealed record ExternalDashboardChangeElementRequest
{
    /// <summary>
    /// <para>
    /// "name" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("name")]
    public required string? Name { get; [UsedImplicitly] init; }

    /// <summary>
    /// <para>
    /// "description" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("description")]
    public required string? Description { get; [UsedImplicitly] init; }

    /// <summary>
    /// <para>
    /// "icon" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("icon")]
    public required byte[]? Icon { get; [UsedImplicitly] init; }

    /// <summary>
    /// <para>
    /// "isPublic" property
    /// </para>
    ///
    /// <para>
    /// 2025/12/02: Initial Version (2025.4.0)
    /// </para>
    /// </summary>
    [JsonPropertyName("isPublic")]
    public required bool IsPublic { get; [UsedImplicitly] init; }
}
