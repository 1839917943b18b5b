/*
 * Converts dashboards, shared resources and email reports between view models and entities,
 * translating application ids between internal integers and external Guids through the application
 * repository. Most conversions quietly substitute 0 or Guid.Empty when a lookup finds nothing. The
 * email report conversions instead throw ApplicationNotFoundException. The shared-resource
 * overloads meet in one private method that either creates a new entity or maps onto an existing
 * one. The batch email conversion does a single id lookup for all reports.
 */
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.SharedResource;

namespace ZaldeTec.Infrastructure.Converters
{
    // The key class ZaldeTec.SharedResource (localisation) would hide the entity here.
    using SharedResource = ZaldeTec.Database.Entities.SharedResource;

    public class CommonConverter : ICommonConverter
    {
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly IApplicationRepository _appRepo;
        private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

        public CommonConverter(ZaldeTecDatabaseContext dbContext, IApplicationRepository appRepo, ITraceEventsLogger<TraceEventsLog> traceLogger)
        {
            _dbContext = dbContext;
            _appRepo = appRepo;
            _traceLogger = traceLogger;
        }

        public async Task<Dashboard> ConvertToDashboardAsync(CreateOrChangeDashboardViewModel source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
        
            Dashboard result = source.MapToDashboard();
            // An unresolved external id leaves ApplicationId at 0.
            result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? default;

            return result;
        }

        public async Task<DashboardViewModel> ConvertToDashboardViewModelAsync(DashboardRepositoryModel source, CancellationToken cToken = default)
        {
            // The scope opens before the null check and is disposed when the method returns, so it
            // spans the whole conversion, including failures.
            using var tScope = _traceLogger.DeriveTraceEventsLogScope($"{nameof(CommonConverter)}.{nameof(ConvertToDashboardViewModelAsync)}");
            
            ArgumentNullException.ThrowIfNull(source);

            DashboardViewModel result = source.MapToDashboardViewModel();
            // The with expression produces a new instance that carries the resolved Guid, or
            // Guid.Empty if the lookup returns null.
            result = result with {ApplicationId = await _appRepo.GetAppExternalIdOrNullAsync(source.ApplicationId, cToken) ?? default};
            
            return result;
        }

        public async Task<SharedResource> ConvertToSharedResourceAsync(ModifySharedResourceRequestViewModel source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            return await ConvertToSharedResourceAsync(source, null, cToken);
        }
        
        public async Task<SharedResource> ConvertAsync(ModifySharedResourceRequestViewModel source, SharedResource destination, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            ArgumentNullException.ThrowIfNull(destination);
            return await ConvertToSharedResourceAsync(source, destination, cToken);
        }

        private async Task<SharedResource> ConvertToSharedResourceAsync(ModifySharedResourceRequestViewModel source, SharedResource? destination, CancellationToken cToken)
        {
            // A null destination means create. Otherwise the request is mapped onto the existing
            // entity, and that entity is returned.
            SharedResource result = destination is null
                ? source.MapToSharedResource()
                : CommonMapper.Map(source, destination);
            result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? default;

            return result;
        }

        public async Task<SharedResourceViewModel> ConvertToSharedResourceViewModelAsync(SharedResource source, CancellationToken cToken = default)
        {
            ArgumentNullException.ThrowIfNull(source);
            
            // Loads DashboardItem before mapping so the mapper has that navigation populated.
            await _dbContext.Entry(source).Reference(sr => sr.DashboardItem).LoadAsync(cToken);

            SharedResourceViewModel result = source.MapToSharedResourceViewModel();
            result.ApplicationId = await _appRepo.GetAppExternalIdOrNullAsync(source.ApplicationId, cToken) ?? default;

            return result;
        }
        
        /// <summary>
        /// Unlike the other converters, this one requires an application. It rejects a null
        /// ApplicationId and throws ApplicationNotFoundException when the id does not resolve, so
        /// it never stores 0.
        /// </summary>
        public async Task<EmailReport> ConvertToEmailReportAsync(EmailReportRequest source, CancellationToken cToken = default)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            if (source.ApplicationId == null)
                throw new ArgumentException($"{nameof(source.ApplicationId)} have to be not null");

            int? appInternalId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId.Value, cToken);
            if (!appInternalId.HasValue)
            {
                throw new ApplicationNotFoundException($"{nameof(source.ApplicationId)} was not found in database");
            }

            EmailReport result = source.MapToEmailReport();
            result.ApplicationId = appInternalId.Value;

            return result;
        }
        
        public async Task<EmailReportResponse> ConvertToEmailReportResponseAsync(EmailReport source, CancellationToken cToken = default)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // Treats 0 as an unset id, matching the value the lenient converters assign when a
            // lookup fails.
            if (source.ApplicationId == 0)
                throw new ArgumentException($"{nameof(source.ApplicationId)} have to be not zero");
            
            Guid? appExternalId = await _appRepo.GetAppExternalIdOrNullAsync(source.ApplicationId, cToken);
            if (!appExternalId.HasValue)
            {
                throw new ApplicationNotFoundException($"{nameof(source.ApplicationId)} was not found in database");
            }
            
            EmailReportResponse result = source.MapToEmailReportResponse();
            result.ApplicationId = appExternalId;
            
            return result;
        }

        /// <summary>
        /// Converts a batch with one id lookup and aligns results by index. Both arrays come from
        /// enumerating the same reports in the same order. An empty collection yields an empty
        /// array.
        /// </summary>
        public async Task<EmailReportResponse[]> ConvertToEmailReportResponseArrayAsync(IReadOnlyCollection<EmailReport> reports, CancellationToken cToken = default)
        {
            if (reports == null)
                throw new ArgumentNullException(nameof(reports));
            
            int[] appInternalIds = reports.Select(report => report.ApplicationId).ToArray();
            Dictionary<int, Guid> appIdMap = await _appRepo.GetInternalToExternalAppIdMapAsync(appInternalIds, cToken: cToken);

            EmailReportResponse[] result = reports.Select(report => report.MapToEmailReportResponse()).ToArray();

            for (int i = 0; i < appInternalIds.Length; i++)
            {
                // Reports whose internal id is absent from the map get Guid.Empty instead of an
                // exception.
                result[i].ApplicationId = appIdMap.GetValueOrDefault(appInternalIds[i]);
            }
            
            return result;
        }
    }
}
