/*
 * Stores and fetches auto-saved dashboard JSON by dashboard id; the read may yield null.
 */
using System.Text.Json;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;

public interface IAutoSavedDashboardDataService
{
    Task<int> AddOrUpdateAsync(int dashboardId, JsonDocument data);
    Task<JsonDocument?> GetAsync(int dashboardId);
    Task<int> DeleteAsync(int dashboardId);
}
