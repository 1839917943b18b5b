/*
 * Serves the HTTP API for email reports: creating, updating, deleting, reading one, reading a
 * page, and reading a report's send history and the details of one history entry. Every action
 * first asks the access service whether the caller may perform the matching operation on the
 * EmailReports admin page, and returns an access-denied result if not. Create and update turn the
 * request into an entity through the common mapper and hand it to the reports service. The two
 * read actions then fill in owner, application, directory and dashboard names through
 * GetRelatedDataAsync. The history actions read logs through the log repository, and any exception
 * is returned as an error response rather than thrown.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Api_v0;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Reports.Mail;
using ZaldeTec.Repositories.Implementation.EmailReports;
using ZaldeTec.Repositories.Interfaces.EmailReports;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.VMHelpers;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Attributes;

namespace ZaldeTec.ApiControllers
{
    /// <summary>
    /// Email Reports Api controller
    /// </summary>
    /// <seealso cref="ControllerBase" />
    [Tags("Email reports API")]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/v0/email-reports")]
    [Consumes("application/json")]
    [Produces("application/json")]
    public sealed class EmailReportsApiController : ControllerBase
    {
        /// <summary>
        /// Converts in both directions: request bodies into email report entities for create and
        /// update, and stored reports into response objects for the single-report read.
        /// </summary>
        private readonly ICommonMapper _commonMapper;
        private readonly UsersService _usersService;
        private readonly EmailReportsService _emailReportsService;
        /// <summary>
        /// Queried directly, only in GetRelatedDataAsync, to look up the application, directory and
        /// dashboard names for a set of responses.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Source of send-history records for the two history actions; the reports service is not
        /// involved in reading them.
        /// </summary>
        private readonly IEmailReportLogRepository _emailReportLogRepository;

        /// <summary>
        /// Localizer
        /// </summary>
        private readonly IStringLocalizer<EmailReport> _localizer;

        /// <summary>
        /// Every public action calls IsMethodAccessible on this with AdminPageType.EmailReports and
        /// the operation type it needs before touching any data.
        /// </summary>
        private readonly IAdminAccessRelationshipsService
            _accessService; // to control access to operations with the  entity

        /// <summary>
        /// Initializes a new instance of the <see cref="EmailReportsApiController" /> class.
        /// </summary>
        /// <param name="localizer">IStringLocalizer</param>
        /// <param name="emailReportsService">EmailReportService</param>
        /// <param name="usersService">UsersService</param>
        /// <param name="db">ZaldeTecDatabaseContext</param>
        /// <param name="accessService">IAdminAccessRelationshipsService</param>
        /// <param name="emailReportLogRepository">IEmailReportLogRepository</param>
        /// <param name="commonMapper">ICommonMapper</param>
        public EmailReportsApiController(
            IStringLocalizer<EmailReport> localizer,
            EmailReportsService emailReportsService,
            UsersService usersService,
            ZaldeTecDatabaseContext db,
            IAdminAccessRelationshipsService accessService,
            IEmailReportLogRepository emailReportLogRepository,
            ICommonMapper commonMapper)
        {
            _localizer = localizer;
            _emailReportsService = emailReportsService;
            _usersService = usersService;
            _db = db;
            _accessService = accessService;
            _emailReportLogRepository = emailReportLogRepository;
            _commonMapper = commonMapper;
        }

        /// <summary>
        /// Create email report
        /// </summary>
        /// <param name="input">Request</param>
        /// <param name="cToken">CancellationToken</param>
        /// <response code="200">Success response with details of Email Report</response>
        /// <response code="400">Error response</response>
        /// <response code="403">Access denied response</response>
        [HttpPost]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [CommunityAccess]
        public async Task<IActionResult> Create([FromBody] EmailReportRequest input, CancellationToken cToken)
        {
            // The try covers the access check as well, so a failure anywhere, including in the
            // access service or the mapper, becomes an error response carrying only the exception
            // message.
            try
            {
                // Create permission is checked before mapping, so a caller without access never
                // triggers the mapper's work; no cancellation token is passed to this check.
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Create))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }

                // Mapping is asynchronous and takes the token, so cancelling the request can stop
                // it before the service is called.
                var emailReport = await _commonMapper.MapToEmailReportAsync(input, cToken);
                // The service's operation result decides the response; ResponseHelper turns its
                // status into the HTTP result and attaches the localized "Created" text.
                var operationResult = await _emailReportsService.CreateAsync(emailReport, cToken);
                return ResponseHelper.CreateResponse(
                    operationResult,
                    _localizer["Created"]);
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }

        /// <summary>
        /// Update email report
        /// </summary>
        /// <param name="id">Email report id</param>
        /// <param name="input">Request</param>
        /// <param name="cToken">CancellationToken</param>
        /// <response code="200">Success response with details of Email Stream</response>
        /// <response code="400">Error response</response>
        /// <response code="404">Not found response</response>
        /// <response code="403">Access denied response</response>
        [HttpPut("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [CommunityAccess]
        public async Task<IActionResult> Update(
            [FromRoute] int id,
            [FromBody] EmailReportRequest input,
            CancellationToken cToken)
        {
            try
            {
                // Same permission pattern as Create, but for the Update operation type.
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Update))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }

                var emailReport = await _commonMapper.MapToEmailReportAsync(input, cToken);
                // The record to change is chosen by the route id, which is passed next to the
                // mapped entity rather than taken from the request body.
                var operationResult = await _emailReportsService.UpdateAsync(id, emailReport, cToken);
                return ResponseHelper.CreateResponse(
                    operationResult,
                    _localizer["Updated"]);
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }

        /// <summary>
        /// Delete email report
        /// </summary>
        /// <param name="id">Id of Email report</param>
        /// <param name="cToken">CancellationToken</param>
        /// <response code="200">Success response with details of Email Stream</response>
        /// <response code="400">Error response</response>
        /// <response code="404">Not found response</response>
        /// <response code="403">Access denied response</response>
        [HttpDelete("{id}")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        [CommunityAccess]
        public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cToken)
        {
            try
            {
                // Delete takes no body, so the permission check is the only step before the
                // service call.
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Delete))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }

                // Although named emailReport, this holds the service's operation result, which is
                // passed on unchanged with the localized "Deleted" text.
                var emailReport = await _emailReportsService.DeleteAsync(id, cToken);
                return ResponseHelper.CreateResponse(
                    emailReport,
                    _localizer["Deleted"]);
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }

        /// <summary>
        /// Get email report by id
        /// </summary>
        /// <param name="id">Email report id</param>
        /// <param name="cToken">CancellationToken</param>
        /// <response code="200">Success response with details of Email report</response>
        /// <response code="400">Error response</response>
        /// <response code="404">Not found response</response>
        /// <response code="403">Access denied response</response>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(EmailReportResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cToken)
        {
            try
            {
                // The reads, including history, all need the Read operation type on the same admin
                // page.
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Read))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }

                var operation = await _emailReportsService.GetAsync(id, cToken);
                // Any status other than Ok, for example a missing report, is returned as the
                // service reported it, and no mapping or name lookup happens.
                if (operation.Status != StatusOperation.Ok)
                {
                    return ResponseHelper.CreateResponse(operation);
                }

                var response = await _commonMapper.MapToEmailReportResponseAsync(operation.Result);
                // The single response is put in a one-element list so that the same enrichment
                // routine used for pages can fill its names in place.
                var responses = new List<EmailReportResponse> { response };

                await GetRelatedDataAsync(responses);

                // First cannot fail here: the list was built with exactly one element, and
                // GetRelatedDataAsync changes that element's fields but not the list itself.
                var firstResponse = responses.First();
                return ResponseHelper.CreateResponse(OperationResult.Success(firstResponse));
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }

        /// <summary>
        /// Get all email report
        /// </summary>
        /// <param name="request">request</param>
        /// <param name="cToken">cancellation token</param>
        /// <response code="200">Success response</response>
        /// <response code="400">Error response</response>
        /// <response code="403">Access denied response</response>
        [HttpPost("list")]
        [ProducesResponseType(typeof(PagedList<EmailReportResponse>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> Get([FromBody] EmailReportPageRequest request, CancellationToken cToken)
        {
            try
            {
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Read))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }

                // The service returns a page whose Data is already a list of response objects, so
                // no mapper call is needed on this path.
                var result = await _emailReportsService.GetEmailReportsPageAsync(request, cToken);
                if (result.Status != StatusOperation.Ok)
                {
                    return ResponseHelper.CreateResponse(result);
                }

                // Names are filled into the page's own items, so the page returned below carries
                // them without being copied.
                await GetRelatedDataAsync(result.Result.Data);

                return ResponseHelper.CreateResponse(OperationResult.Success(result.Result));
            }
            catch (OperationCanceledException)
            {
                // This catch has to come before the general one, because C# rejects a catch for a
                // derived exception placed after a catch for its base. Cancellation is reported as
                // an aborted operation with no payload instead of as an error.
                return ResponseHelper.CreateResponse(OperationResult.Abort<PagedList<EmailReportResponse>>(null));
            }
            catch (Exception e)
            {
                // Unlike the other actions, which pass only the message to ErrorResponse, this one
                // passes the whole exception to OperationResult.Error.
                return ResponseHelper.CreateResponse(OperationResult.Error<PagedList<EmailReportResponse>>(e));
            }
        }


        /// <summary>
        /// Get all email report logs
        /// </summary>
        /// <param name="id">email report id</param>
        /// <param name="cToken">cancellation token</param>
        /// <response code="200">Success response</response>
        /// <response code="400">Error response</response>
        /// <response code="403">Access denied response</response>
        [HttpGet("{id}/history")]
        [ProducesResponseType(typeof(EmailReportLogsArrayResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetHistory([FromRoute] int id, CancellationToken cToken)
        {
            try
            {
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Read))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }
                
                // Filters logs to those whose EmailReportId equals the route id; the report itself
                // is not loaded or checked here.
                var filter = new EmailReportLogRepositoryFilter
                {
                    EmailReportId = new()
                    {
                        Equal = id
                    }
                };
                var operation = await _emailReportLogRepository.GetAllWhereAsync(filter, cToken);

                // Logs are sorted newest first by the timestamp of their first detail entry, which
                // is simply whichever comes first in Details. A log with no details has a null
                // key. The Select is lazy, so mapping only runs when the sequence is enumerated.
                var logResponses = operation.Result.OrderByDescending(x => x.Details.FirstOrDefault()?.TimeStamp)
                    .Select(x => x.MapToEmailReportLogResponse()); 

                // The response body is supplied as a factory, so ResponseHelper decides whether to
                // build the array from the mapped logs.
                return ResponseHelper.CreateResponse(operation, () => new EmailReportLogsArrayResponse(logResponses));
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }
        
        /// <summary>
        /// Get email report log details by logs id
        /// </summary>
        /// <param name="emailReportId">email report id</param>
        /// <param name="historyId">email report histiry id</param>
        /// <param name="cToken">cancellation token</param>
        /// <response code="200">Success response</response>
        /// <response code="400">Error response</response>
        /// <response code="403">Access denied response</response>
        /// <response code="404">not found</response>
        [HttpGet("{emailReportId}/history/{historyId}")]
        [ProducesResponseType(typeof(EmailReportLogDetailsArrayResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetHistoryDetails(
            [FromRoute] int emailReportId,
            [FromRoute] int historyId,
            CancellationToken cToken)
        {
            try
            {
                if (!await _accessService.IsMethodAccessible(
                        AdminPageType.EmailReports,
                        AllowOperationType.Read))
                {
                    return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
                }

                // The parent report is loaded first so that a missing or inaccessible report
                // returns its own status before any log is read.
                var emailReportOperation = await _emailReportsService.GetAsync(emailReportId, cToken);
                if (emailReportOperation.Status != StatusOperation.Ok)
                {
                    return ResponseHelper.CreateResponse(emailReportOperation);
                }

                // The log entry is fetched by historyId alone; emailReportId is used only for the
                // parent check above.
                var logOperation =  await _emailReportLogRepository.GetByIdAsync(historyId, cToken);
                // Returns the log entry's Details collection, wrapped in an array response built
                // by the factory.
                return ResponseHelper.CreateResponse(
                    logOperation,
                    () => new EmailReportLogDetailsArrayResponse(logOperation.Result.Details)
                );
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }

        /// <summary>
        /// Fills display names into each response in place, using one lookup per kind of data
        /// instead of one per item. Missing keys behave differently: an unknown owner leaves
        /// OwnerName unchanged, but a missing application, directory or dashboard makes the
        /// dictionary indexer throw KeyNotFoundException, which the calling action's catch turns
        /// into an error result.
        /// </summary>
        private async Task GetRelatedDataAsync(List<EmailReportResponse> collection)
        {
            // Owner ids are reduced to distinct values before the lookup; for example, owners "a",
            // "a" and "b" produce a request for two ids.
            var usersDictionary = await _usersService.GetUserNamesByIdsDictionary(collection
                .Select(x => x.OwnerId).Distinct());

            // The inner Select over the in-memory collection becomes a list of ids inside the
            // database query. Applications are keyed by ExternalId, not Id, because that is what
            // ApplicationId holds in responses.
            var applications = await _db.Applications
                .Where(x => collection.Select(y => y.ApplicationId).Contains(x.ExternalId))
                .Distinct()
                .ToDictionaryAsync(k => k.ExternalId, v => v.Name);

            // Directories are matched on Id. DirectoryId is read without a HasValue check, so
            // every response is expected to have one.
            var directories = await _db.Directories
                .Where(x => collection.Select(y => y.DirectoryId).Contains(x.Id))
                .Distinct()
                .ToDictionaryAsync(k => k.Id, v => v.Name);

            // Only responses that have a dashboard contribute ids; the sequence is lazy and is
            // evaluated when the query below is run.
            var dashboardIds = collection.Where(y => y.DashboardId.HasValue)
                .Select(y => y.DashboardId);

            var dashboards = await _db.Dashboards.Where(x => dashboardIds.Contains(x.Id))
                .Distinct()
                .ToDictionaryAsync(k => k.Id, v => v.Name);

            // Items are processed one after another, and each one awaits its own user-filter
            // update inside the loop.
            foreach (var result in collection)
            {
                // The empty check skips the dictionary lookup for unowned reports, and a failed
                // lookup simply leaves the name unset.
                if (!string.IsNullOrEmpty(result.OwnerId) && usersDictionary.TryGetValue(result.OwnerId,
                        out var ownerName))
                {
                    result.OwnerName = ownerName;
                }

                // An application name is only looked up when an application is set; when it is
                // set, its ExternalId must have been found above.
                if (result.ApplicationId.HasValue)
                {
                    result.ApplicationName = applications[result.ApplicationId.Value];
                }

                // Unlike the optional fields, the directory name is always looked up, so a
                // directory id that was not found makes this line throw.
                result.DirectoryName = directories[result.DirectoryId];

                if (result.DashboardId.HasValue)
                {
                    result.DashboardName = dashboards[result.DashboardId.Value];
                }
                
                // UserFilter is replaced with the list returned by SecurityFilterHelper, built
                // from the current filters and the users service; ToList requires UserFilter to be
                // non-null.
                result.UserFilter = await SecurityFilterHelper.GetUpdatedUserFiltersAsync(
                    _usersService,
                    result.UserFilter.ToList());
            }
        }
    }
}
