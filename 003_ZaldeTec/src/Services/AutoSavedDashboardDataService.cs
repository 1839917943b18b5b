/*
 * Keeps one auto-saved JSON snapshot per dashboard and current user, found by matching both the
 * dashboard id and the id returned by the users service. Saving and reading first confirm the
 * dashboard exists and throw a localized EntityException if it does not, while deleting skips that
 * check. Saving removes the two filter properties from the top-level object, then inserts a row or
 * overwrites the existing one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using System.Text.Json;



namespace ZaldeTec.Services;


public sealed class AutoSavedDashboardDataService : IAutoSavedDashboardDataService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IStringLocalizer<AutoSavedDashboardDataService> _localizer;
    private readonly IUsersService _usersService;

    public AutoSavedDashboardDataService(ZaldeTecDatabaseContext db, IStringLocalizer<AutoSavedDashboardDataService> localizer, IUsersService usersService)
    {
        _db = db;
        _localizer = localizer;
        _usersService = usersService;
    }


    /// <summary>
    /// Throws instead of returning a flag, so callers stop before they query or change any saved
    /// data.
    /// </summary>
    private async Task DashboardExists(int id)
    {
        if (await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == id) == null)
        {
            throw new EntityException(_localizer["DashboardNotFound"]);
        }
    }


    public async Task<int> AddOrUpdateAsync(int dashboardId, JsonDocument data)
    {
        await DashboardExists(dashboardId);

        var userId = await _usersService.GetCurrentUserIdAsync();

        AutoSavedDashboardData? entity = await _db.AutoSavedDashboardData.FirstOrDefaultAsync(x => x.DashboardId == dashboardId && x.UserId == userId);

        // Copy the received data, but remove the filters if they exist
        JsonDocument? withoutFilterData;
        // Rebuilds the JSON by copying each top-level property except the two filter keys, so
        // {"a":1,"appliedFilters":[]} is stored as {"a":1}; EnumerateObject throws if the root is
        // not an object.
        using (var stream = new MemoryStream())
        await using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();

            foreach (var property in data.RootElement.EnumerateObject())
            {
                if (property.Name == "appliedFilters" || property.Name == "hasUserFilters")
                {
                    continue;
                }

                property.WriteTo(writer);
            }

            writer.WriteEndObject();
            await writer.FlushAsync();

            // The writer was flushed first, so rewinding lets the parser read every written byte
            // from the start.
            stream.Seek(0, SeekOrigin.Begin);
            withoutFilterData = await JsonDocument.ParseAsync(stream);
        }

        if (entity == null)
        {
            entity = new AutoSavedDashboardData
            {
                DashboardId = dashboardId,
                UserId = userId,
                DataTyped = withoutFilterData
            };

            await _db.AddAsync(entity);
        }
        else
        {
            entity.DataTyped = withoutFilterData;
        }

        await _db.SaveChangesAsync();

        // Read after SaveChangesAsync, so a new row's Id reflects what saving assigned to it.
        return entity.Id;
    }


    public async Task<JsonDocument?> GetAsync(int dashboardId)
    {
        await DashboardExists(dashboardId);

        var userId = await _usersService.GetCurrentUserIdAsync();

        // Yields null when this user has nothing saved for the dashboard.
        return (await _db.AutoSavedDashboardData.FirstOrDefaultAsync(x => x.DashboardId == dashboardId && x.UserId == userId))?.DataTyped;
    }


    public async Task<int> DeleteAsync(int dashboardId)
    {
        var userId = await _usersService.GetCurrentUserIdAsync();

        AutoSavedDashboardData? entity = await _db.AutoSavedDashboardData.FirstOrDefaultAsync(x => x.DashboardId == dashboardId && x.UserId == userId);

        if (entity != null)
        {
            _db.Remove(entity);
            await _db.SaveChangesAsync();

            return entity.Id;
        }

        // Zero tells the caller that no row matched, so nothing was removed.
        return 0;
    }
}
