/*
 * Duplicates an application's dashboards asynchronously; the context may be null, and the
 * cancellation token has no default.
 */
namespace ZaldeTec.Services.ApplicationServices.DashboardDuplication;

public interface IDuplicateApplicationDashboardsService
{
    Task DuplicateApplicationDashboardsAsync(DuplicateApplicationDashboardsContext? context, CancellationToken cToken);
}
