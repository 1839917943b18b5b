/*
 * Serves JWT-authenticated JSON endpoints that create, update, delete, read and page email reports
 * and read their history logs. Each action first asks the admin access service whether the caller
 * may perform the matching operation on the email reports admin page, and returns an access-denied
 * response if not. Request bodies are turned into entities by the common converter and passed to
 * the email reports service. ResponseHelper turns operation results into HTTP responses, with a
 * shared helper supplying a localized not-found message. Read actions add owner, application,
 * directory and dashboard names, fetched in batches, and each action turns exceptions into error
 * responses.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Repositories.Implementation.EmailReports;
using ZaldeTec.Repositories.Interfaces.EmailReports;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.EmailReport;

namespace ZaldeTec.ApiControllers;

[ApiController]
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[Route("api/v0/email-reports")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Email reports API")]
public sealed class EmailReportsApiController : ControllerBase
{
    /// <summary>
    /// The converter maps request and entity shapes in both directions, and the users service
    /// resolves owner names and refreshes user filters. The database context is used only for the
    /// batched name lookups in GetRelatedDataAsync.
    /// </summary>
    private readonly ICommonConverter _commonConverter;
    private readonly IUsersService _usersService;
    private readonly IEmailReportsService _emailReportsService;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IEmailReportLogRepository _emailReportLogRepository;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IAdminAccessRelationshipsService _accessService;

    public EmailReportsApiController(IStringLocalizer<SharedResource> localizer,
        IEmailReportsService emailReportsService,
        IUsersService usersService,
        ZaldeTecDatabaseContext db,
        IAdminAccessRelationshipsService accessService,
        IEmailReportLogRepository emailReportLogRepository,
        ICommonConverter commonConverter)
    {
        _localizer = localizer;
        _emailReportsService = emailReportsService;
        _usersService = usersService;
        _db = db;
        _accessService = accessService;
        _emailReportLogRepository = emailReportLogRepository;
        _commonConverter = commonConverter;
    }

    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(EmailReportRequest input, CancellationToken cToken)
    {
        try
        {
            // The permission check runs before any conversion or service call, so a denied caller
            // causes no reads or writes.
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Create, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            // Conversion is awaited and takes the cancellation token, so it may do lookups; any
            // exception it raises is caught below and returned as an error message.
            var emailReport = await _commonConverter.ConvertToEmailReportAsync(input, cToken);

            var result = await _emailReportsService.CreateAsync(emailReport, cToken);

            // Unlike Update and Delete, the create result goes straight to ResponseHelper without
            // the localized not-found mapping from CreateEmailReportNotSuccessResponse.
            return ResponseHelper.CreateResponse(result, _localizer["EmailReport.Created"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpPut()]
    [Route("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update([FromRoute] int id, EmailReportRequest input,
        CancellationToken cToken)
    {
        try
        {
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Update, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            var emailReport = await _commonConverter.ConvertToEmailReportAsync(input, cToken);

            // The id comes from the route, so an id inside the body does not choose which report
            // is updated.
            var result = await _emailReportsService.UpdateAsync(id, emailReport, cToken);

            // A non-success result, such as an unknown id, is answered with the localized
            // not-found message; a success is answered with the localized updated message.
            return CreateEmailReportEntityResponse(result, _localizer["EmailReport.Updated"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpDelete()]
    [Route("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cToken)
    {
        try
        {
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Delete, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            var result = await _emailReportsService.DeleteAsync(id, cToken);

            return CreateEmailReportEntityResponse(result, _localizer["EmailReport.Deleted"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpGet]
    [Route("{id}")]
    [ProducesResponseType(typeof(EmailReportResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cToken)
    {
        try
        {
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Read, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            // Unknown or failed lookups return here, before any conversion or name resolution.
            var result = await _emailReportsService.GetAsync(id, cToken);
            if (result.Status != StatusOperation.Success)
                return CreateEmailReportNotSuccessResponse(result);

            var emailReport = await _commonConverter.ConvertToEmailReportResponseAsync(result.Result, default);

            // The single response is wrapped in a one-item list so it can go through the same
            // batched lookup as the paged list; First then takes back the same, now filled-in,
            // object.
            List<EmailReportResponse> collection = [emailReport];
            await GetRelatedDataAsync(collection);

            return ResponseHelper.CreateResponse(OperationResult.Success(collection.First()));
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpPost]
    [Route("list")]
    [ProducesResponseType(typeof(PagedList<EmailReportResponse>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(EmailReportPageRequest request,
        CancellationToken cToken)
    {
        try
        {
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Read, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            // A failed page result is passed straight to ResponseHelper, so the name lookups and
            // filter refresh below only run on a successful page.
            var result = await _emailReportsService.GetEmailReportsPageAsync(request, cToken);
            if (result.Status != StatusOperation.Success)
                return ResponseHelper.CreateResponse(result);

            await GetRelatedDataAsync(result.Result.Data);

            // Filters are refreshed one item at a time, and each await finishes before the next
            // starts. A page of 20 reports therefore makes 20 calls to the helper through the
            // users service.
            foreach (var item in result.Result.Data)
                item.UserFilter = await SecurityFilterHelper.GetUpdatedUserFiltersAsync(_usersService,
                    item.UserFilter.ToList());

            return ResponseHelper.CreateResponse(OperationResult.Success(result.Result));
        }
        catch (OperationCanceledException)
        {
            return ResponseHelper.CreateResponse(OperationResult.Abort<PagedList<EmailReportResponse>>(null));
        }
        catch (Exception e)
        {
            return ResponseHelper.CreateResponse(OperationResult.Error<PagedList<EmailReportResponse>>(e));
        }
    }

    [HttpGet()]
    [Route("{id}/history")]
    [ProducesResponseType(typeof(EmailReportLogsArrayResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetHistory([FromRoute] int id, CancellationToken cToken)
    {
        try
        {
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Read, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            // Only the equality part of the property filter is set, so the repository is asked for
            // every log whose report id equals the route id.
            var repositoryFilter = new EmailReportLogRepositoryFilter()
            {
                EmailReportId = new PropertyFilter<int>()
                {
                    Equal = id
                },
            };

            var operation = await _emailReportLogRepository.GetAllWhereAsync(repositoryFilter, cToken);
            // Logs are sorted newest first by the timestamp of their first detail entry. A log
            // with no details has a null key, which sorts below every value, so it comes last in
            // descending order. The projection is lazy and runs only when the response factory
            // builds the array.
            IEnumerable<EmailReportLogResponse> logResponses = operation.Result.OrderByDescending(x => x.Details.FirstOrDefault()?.TimeStamp).Select(x => CommonMapper.MapToEmailReportLogResponse(x));

            return ResponseHelper.CreateResponse(operation, () => new EmailReportLogsArrayResponse(logResponses));
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpGet()]
    [Route("{emailReportId}/history/{historyId}")]
    [ProducesResponseType(typeof(EmailReportLogDetailsArrayResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetHistoryDetails([FromRoute] int emailReportId,
        [FromRoute] int historyId,
        CancellationToken cToken)
    {
        try
        {
            bool methodAccessible = await _accessService.IsMethodAccessible(
                AdminPageType.EmailReports,
                AllowOperationType.Read, cToken: default);
            if (!methodAccessible)
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());

            // Loading the report first means an unknown report id gets the localized not-found
            // response, even when the history id exists.
            var result = await _emailReportsService.GetAsync(emailReportId, cToken);
            if (result.Status != StatusOperation.Success)
                return CreateEmailReportNotSuccessResponse(result);

            var logOperation = await _emailReportLogRepository.GetByIdAsync(historyId, cToken);
            // A log that belongs to another report is rejected, as is a successful lookup with a
            // null result, since null does not equal the route id. For example, report 5 with
            // history 12, which is stored under report 7, returns the not-found error instead of
            // report 7's details.
            if (logOperation.Status == StatusOperation.Success &&
                logOperation.Result?.EmailReportId != emailReportId)
                return ResponseHelper.ErrorResponse(_localizer["EmailReport.NotFound"]);

            // The factory delays reading Details until ResponseHelper builds the success body.
            return ResponseHelper.CreateResponse(logOperation, () => new EmailReportLogDetailsArrayResponse(logOperation.Result.Details));
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    /// <summary>
    /// Used by Update and Delete so that failures get the localized not-found message and successes
    /// get the given success text.
    /// </summary>
    private IActionResult CreateEmailReportEntityResponse(IOperationResult<EmailReport> operation, string successMessage)
    {
        if (operation.Status != StatusOperation.Success)
            return CreateEmailReportNotSuccessResponse(operation);

        return ResponseHelper.CreateResponse(operation, successMessage);
    }

    private IActionResult CreateEmailReportNotSuccessResponse(IOperationResult operation)
    {
        // Only the not-found message is overridden here; other non-success statuses keep whatever
        // default message ResponseHelper supplies.
        return ResponseHelper.CreateNotSuccessResponse(operation, new ResponseHelper.CustomMessagesWithStatusOperation { NotFoundMessage = _localizer["EmailReport.NotFound"] });
    }

    /// <summary>
    /// Fills in display names on each response in place, with one query per kind of name instead of
    /// one per item. Application, directory and dashboard names are read by dictionary index. An id
    /// with no matching row throws, and the calling action's catch turns that into an error
    /// response.
    /// </summary>
    private async Task GetRelatedDataAsync(List<EmailReportResponse> collection)
    {
        // Owner ids are passed distinct, so reports sharing an owner cause one lookup for that
        // owner.
        var usersDictionary =
            await _usersService.GetUserNamesByIdsDictionary(collection.Select(x => x.OwnerId).Distinct());

        // Applications are matched on ExternalId, not on their primary key, and the dictionary is
        // keyed the same way for the index below.
        var applications = await _db.Applications
               .Where(x => collection.Select(y => y.ApplicationId).Contains(x.ExternalId)).Distinct().ToDictionaryAsync(k => k.ExternalId, v => v.Name);

        var directories = await _db.Directories.Where(x => collection.Select(y => y.DirectoryId).Contains(x.Id)).Distinct()
            .ToDictionaryAsync(k => k.Id, v => v.Name);

        // Reports without a dashboard are left out so the query only looks for ids that are
        // present.
        var dashboardIds =
            collection.Where(y => y.DashboardId != null)
                .Select(y => y.DashboardId);

        var dashboards = await _db.Dashboards.Where(x => dashboardIds.Contains(x.Id))
            .Distinct().ToDictionaryAsync(k => k.Id, v => v.Name);

        foreach (var item in collection)
        {
            // An owner with no id, or with an id the users service did not return, keeps its
            // existing OwnerName.
            if (!string.IsNullOrEmpty(item.OwnerId) && usersDictionary.TryGetValue(item.OwnerId, out var name))
            {
                item.OwnerName = name;
            }

            // The null-forgiving Value throws if ApplicationId is null, and that exception reaches
            // the caller's catch like a missing key.
            item.ApplicationName = applications[item.ApplicationId!.Value];
            item.DirectoryName = directories[item.DirectoryId];

            // The dashboard name is set only for reports that reference a dashboard, matching the
            // filtered id list above.
            if (item.DashboardId != null)
                item.DashboardName = dashboards[item.DashboardId!.Value];
        }
    }
}
