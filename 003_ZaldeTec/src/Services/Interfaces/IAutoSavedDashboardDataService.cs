using System.Text.Json;



namespace ZaldeTec.Services.Interfaces;


public interface IAutoSavedDashboardDataService
{
    /// <summary>
    /// Add or update the data auto-saved while visitors are working on the dashboard the first time.
    /// </summary>
    Task<int> AddOrUpdateAsync(int dashboardId, JsonDocument data);

    /// <summary>
    /// Returns the current user's draft for this dashboard, or null when none has been saved.
    /// </summary>
    Task<JsonDocument?> GetAsync(int dashboardId);

    /// <summary>
    /// (When a visitor has finished editing the widgets of the dashboard)
    /// Delete the data auto-saved while visitors are working on the dashboard the first time.
    /// </summary>
    Task<int> DeleteAsync(int dashboardId);
}
