namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

/// <summary>
/// A variable value set for the dashboard item.
/// </summary>
public sealed record ExternalAdminDashboardItemCreateVariableOverride
{
    /// <summary>
    /// Id of the variable (expression).
    /// </summary>
    public int ExpressionId { get; init; }

    public string? Title { get; init; }

    public string? Value { get; init; }
}
