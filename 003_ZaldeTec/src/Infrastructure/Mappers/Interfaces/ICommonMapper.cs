/*
 * Asynchronous mapping contract between dashboard, shared resource and email report entities and
 * their view models, requests or responses. Every method accepts an optional CancellationToken.
 */
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.SharedResource;
using ZaldeTec.Database.Entities;


namespace ZaldeTec.Infrastructure.Mappers.Interfaces;

/// <summary>
/// Интерфейс общего маппинга
/// </summary>
public interface ICommonMapper
{
    /// <summary>
    /// Builds a Dashboard from the create-or-change request view model.
    /// </summary>
    Task<Dashboard> MapToDashboardAsync(CreateOrChangeDashboardViewModel source, CancellationToken cToken = default);
    Task<DashboardViewModel> MapToDashboardViewModelAsync(DashboardRepositoryModel source, CancellationToken cToken = default);
    /// <summary>
    /// Written as Database.Entities.SharedResource because the imported ZaldeTec.ViewModels.SharedResource
    /// namespace would make the bare name ambiguous.
    /// </summary>
    Task<Database.Entities.SharedResource> MapToSharedResourceAsync(ModifySharedResourceRequestViewModel source, CancellationToken cToken = default);
    /// <summary>
    /// Unlike MapToSharedResourceAsync, this writes the request into an existing destination entity
    /// and returns a SharedResource.
    /// </summary>
    Task<Database.Entities.SharedResource> MapAsync(ModifySharedResourceRequestViewModel source, Database.Entities.SharedResource destination, CancellationToken cToken = default);
    /// <summary>
    /// Entity to view model, the opposite direction of the two methods above.
    /// </summary>
    Task<SharedResourceViewModel> MapToSharedResourceViewModelAsync(Database.Entities.SharedResource source, CancellationToken cToken = default);
    Task<EmailReport> MapToEmailReportAsync(EmailReportRequest source, CancellationToken cToken = default);
    Task<EmailReportResponse> MapToEmailReportResponseAsync(EmailReport source, CancellationToken cToken = default);
    /// <summary>
    /// Array form of MapToEmailReportResponseAsync, taking a read-only collection of reports.
    /// </summary>
    Task<EmailReportResponse[]> MapToEmailReportResponseArrayAsync(IReadOnlyCollection<EmailReport> reports, CancellationToken cToken = default);
}
