/*
 * Declares asynchronous conversions for dashboards, shared resources and email reports. Request
 * view models become entities, and entities or repository models become response view models.
 * Shared resources have two request-to-entity methods: one builds an entity from a modify request,
 * and the other also takes an existing destination entity. Every method takes a cancellation token
 * that defaults to none.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.SharedResource;

namespace ZaldeTec.Infrastructure.Converters.Interfaces;

public interface ICommonConverter
{
    Task<Dashboard> ConvertToDashboardAsync(
        CreateOrChangeDashboardViewModel source,
        CancellationToken cToken = default);

    Task<DashboardViewModel> ConvertToDashboardViewModelAsync(
        DashboardRepositoryModel source,
        CancellationToken cToken = default);
	
	/// <summary>
	/// The Database.Entities prefix keeps this type apart from the imported
	/// ViewModels.SharedResource namespace.
	/// </summary>
	Task<Database.Entities.SharedResource> ConvertToSharedResourceAsync(
        ModifySharedResourceRequestViewModel source,
        CancellationToken cToken = default);
    
    Task<Database.Entities.SharedResource> ConvertAsync(
        ModifySharedResourceRequestViewModel source,
        Database.Entities.SharedResource destination,
        CancellationToken cToken = default);
    
    Task<SharedResourceViewModel> ConvertToSharedResourceViewModelAsync(
        Database.Entities.SharedResource source,
        CancellationToken cToken = default);
    
    Task<EmailReport> ConvertToEmailReportAsync(
        EmailReportRequest source,
        CancellationToken cToken = default);
    
    Task<EmailReportResponse> ConvertToEmailReportResponseAsync(
        EmailReport source,
        CancellationToken cToken = default);
    
    /// <summary>
    /// Converts a whole read-only collection of reports in a single call.
    /// </summary>
    Task<EmailReportResponse[]> ConvertToEmailReportResponseArrayAsync(
        IReadOnlyCollection<EmailReport> reports,
        CancellationToken cToken = default);
}
