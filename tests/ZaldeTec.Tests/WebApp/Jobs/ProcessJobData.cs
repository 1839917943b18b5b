using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>Minimal rows and controllers for the job tests of exports, e-mail reports and background processes.</summary>
internal static class ProcessJobData
{
    /// <summary>The status code and value of a JsonResult or ObjectResult (200 when unset).</summary>
    public static (int Status, object? Value) Unwrap(IActionResult result) => result switch
    {
        JsonResult json => (json.StatusCode ?? 200, json.Value),
        ObjectResult obj => (obj.StatusCode ?? 200, obj.Value),
        _ => throw new InvalidOperationException(result.GetType().Name),
    };

    /// <summary>A folder, an application in it and one dashboard, owned by the scope's user.</summary>
    public static async Task<Dashboard> AddDashboardAsync(AsyncServiceScope scope, string name)
    {
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var userName = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!.User.Identity!.Name;
        var ownerId = db.Users.Single(u => u.UserName == userName).Id;
        var dashboard = new Dashboard
        {
            Name = name,
            Description = "",
            OwnerId = ownerId,
            Application = new Application
            {
                Name = name,
                Description = "",
                OwnerId = ownerId,
                Directory = new Directory { Name = name, OwnerId = ownerId, DateCreated = DateTime.UtcNow },
            },
        };
        db.Dashboards.Add(dashboard);
        await db.SaveChangesAsync();
        return dashboard;
    }
}
