/*
 * Converts dashboard, shared resource and email report entities to and from their view models or
 * requests. BasicCommonMapper copies the fields, and this class only translates application
 * identifiers through IApplicationRepository: external Guid ids become internal integer ids on the
 * way in and are turned back on the way out. When the application is unknown, dashboards and
 * shared resources fall back to 0 or Guid.Empty, while email reports are rejected with
 * ApplicationNotFoundException. The shared-resource view model also needs its DashboardItem loaded
 * from the database context before mapping.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Reports.Mail;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.SharedResource;
using ZaldeTec.ViewModels.EmailReport;

namespace ZaldeTec.Infrastructure.Mappers;

public class CommonMapper : ICommonMapper
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IApplicationRepository _appRepo;

    public CommonMapper(ZaldeTecDatabaseContext dbContext, 
        IApplicationRepository appRepo)
    {
        _dbContext = dbContext;
        _appRepo = appRepo;
    }

    public async Task<Dashboard> MapToDashboardAsync(CreateOrChangeDashboardViewModel source,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        var result = BasicCommonMapper.MapToDashboard(source);
        // An unknown external id leaves ApplicationId at 0; the call does not fail.
        result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? 0;
        
        return result;
    }

    public async Task<DashboardViewModel> MapToDashboardViewModelAsync(Repositories.RepositoryModel.DashboardRepositoryModel source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        var result = BasicCommonMapper.MapToDashboardViewModel(source);
        var appId = await _appRepo.GetAppExternalIdOrNullAsync(source.ApplicationId, cToken) ?? Guid.Empty;
        // The view model is a record, so with produces a copy carrying the resolved Guid, or
        // Guid.Empty when the internal id is unknown.
        result = result with {ApplicationId = appId};

        return result;
    }

    public async Task<SharedResource> MapToSharedResourceAsync(ModifySharedResourceRequestViewModel source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        return await MapToSharedResourceAsync(source, null, cToken);
    }

    public async Task<SharedResource> MapAsync(ModifySharedResourceRequestViewModel source, SharedResource destination, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        
        return await MapToSharedResourceAsync(source, destination, cToken);
    }
    
    private async Task<SharedResource> MapToSharedResourceAsync(ModifySharedResourceRequestViewModel source, SharedResource? destination, CancellationToken cToken)
    {
        // A null destination creates a new entity; otherwise BasicCommonMapper.Map updates the
        // given entity. In both cases its application id is then overwritten.
        var result = destination == null 
            ? BasicCommonMapper.MapToSharedResource(source) 
            : BasicCommonMapper.Map(source, destination);
        result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? 0;
        
        return result;
    }

    public async Task<SharedResourceViewModel> MapToSharedResourceViewModelAsync(SharedResource source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        // Loads the DashboardItem navigation through Entity Framework so BasicCommonMapper can see
        // it when building the view model.
        await _dbContext.Entry(source)
            .Reference(sr => sr.DashboardItem)
            .LoadAsync(cToken);
        
        var result = BasicCommonMapper.MapToSharedResourceViewModel(source);
        var appId = await _appRepo.GetAppExternalIdOrNullAsync(source.ApplicationId, cToken) ?? Guid.Empty;
        result.ApplicationId = appId;

        return result;
    }

    public async Task<EmailReport> MapToEmailReportAsync(EmailReportRequest source, CancellationToken cToken = default)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        
        // Проверить, что получили Id Приложения:
        if (!source.ApplicationId.HasValue)
        {
            throw new ArgumentException("ApplicationId have to be not null");
        }
        
        // Unlike the dashboard and shared-resource mappers, an unknown application throws here; it
        // is not set to 0.
        var appId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId.Value, cToken);
        if (!appId.HasValue)
        {
            throw new ApplicationNotFoundException("ApplicationId was not found in database");
        }

        var destination = BasicCommonMapper.MapToEmailReport(source);
        destination.ApplicationId = appId.Value;

        return destination;
    }

    public async Task<EmailReportResponse> MapToEmailReportResponseAsync(EmailReport source, CancellationToken cToken = default)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }
        
        // Zero is treated as an unset internal id and rejected before the lookup.
        if (source.ApplicationId == 0)
        {
            throw new ArgumentException("ApplicationId have to be not zero");
        }
        
        var appId = await _appRepo.GetAppExternalIdOrNullAsync(source.ApplicationId, cToken);
        if (!appId.HasValue)
        {
            throw new ApplicationNotFoundException("ApplicationId was not found in database");
        }

        var destination = BasicCommonMapper.MapToEmailReportResponse(source);
        destination.ApplicationId = appId;
        
        return destination;
    }

    public async Task<EmailReportResponse[]> MapToEmailReportResponseArrayAsync(IReadOnlyCollection<EmailReport> reports, CancellationToken cToken = default)
    {
        if (reports == null)
        {
            throw new ArgumentNullException(nameof(reports));
        }

        // All ids are resolved with one repository call, not one call per report, and duplicate
        // ids stay in the array.
        int[] appInternalIds = reports.Select(report => report.ApplicationId).ToArray();
        Dictionary<int, Guid> appIdsMap = await _appRepo.GetInternalToExternalAppIdMapAsync(appInternalIds, false, cToken);

        EmailReportResponse[] destination = reports.Select(report => BasicCommonMapper.MapToEmailReportResponse(report)).ToArray();
        // destination and appInternalIds are both built from reports in the same enumeration
        // order, so index i refers to the same report in each. Ids absent from the map get
        // Guid.Empty. For reports with application ids 5, 7 and 5, entries 0 and 2 both receive
        // the Guid mapped to 5.
        for (int i = 0; i < appInternalIds.Length; i++)
        {
            destination[i].ApplicationId = appIdsMap.GetValueOrDefault(appInternalIds[i]);
        }
        
        return destination;
    }
}
