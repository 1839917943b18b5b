/*
 * Declares adding or updating, reading and deleting auto-saved dashboard data, stored as a
 * JsonDocument keyed by dashboard id. Reads may return null.
 */
#nullable enable
using System.Text.Json;

namespace ZaldeTec.Services.Interfaces;

public interface IAutoSavedDashboardDataService
{
    // Возвращает id успешно закомиченной записи
    Task<int> AddOrUpdateAsync(int dashboardId, JsonDocument data);
    Task<JsonDocument?> GetAsync(int dashboardId);
    Task<int> DeleteAsync(int dashboardId);
}
