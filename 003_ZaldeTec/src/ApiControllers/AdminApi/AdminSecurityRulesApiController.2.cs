/*
 * Serves a bearer-protected JSON API for creating, changing, reading, listing and deleting admin
 * security rules. Create, update, patch and delete first ask the access relationships service
 * whether the caller may do that operation on the admin security rules page. Update and delete
 * also write security audit records when access is denied or an exception occurs, and delete
 * writes one on success. Create and update go through AdminSecurityRulesService, while patch, the
 * reads and delete use the repository directly. Reads post-process entities in place, replacing
 * creator and modifier ids with user names; the list also rewrites user filter values and orders
 * each rule's matrix by the admin page order.
 */
using ZaldeTec.Database.Models.Enums;
using AutoMapper;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;

using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Admin;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Admin;
using ZaldeTec.SerializationTypes.Admin;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.AdminSecurityRules;
using ZaldeTec.ViewModels.License;

using static ZaldeTec.Core.Query.Filter;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Each action needs a bearer token and also passes the CheckBlockedTokens filter, and each route
/// sits under api/v0/admin/access-rule.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/admin/access-rule")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Admin security rules API")]
public sealed class AdminSecurityRulesApiController : ControllerBase
{
    /// <summary>
    /// Both the service and the repository are injected because create and update go through the
    /// service, while patch, reads and delete call the repository directly.
    /// </summary>
    public AdminSecurityRulesApiController(
        IMapper mapper,
        AdminSecurityRulesService service,
        IStringLocalizer<AdminSecurityRule> localizer,
        IUsersService usersService,
        IPersistentDataService persistentDataService,
        IAdminAccessRelationshipsService accessService,
        IAuditService auditService,
        IAdminSecurityRulesRepository adminSecurityRulesRepository)
    {
        _mapper = mapper;
        _service = service;
        _localizer = localizer;
        _usersService = usersService;
        _persistentDataService = persistentDataService;
        _accessService = accessService;
        _auditService = auditService;
        _adminSecurityRulesRepository = adminSecurityRulesRepository;
    }

    private readonly IMapper _mapper;
    private readonly AdminSecurityRulesService _service;
    private readonly IAdminSecurityRulesRepository _adminSecurityRulesRepository;
    private readonly IStringLocalizer<AdminSecurityRule> _localizer;
    private readonly IUsersService _usersService;
    private readonly IPersistentDataService _persistentDataService;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IAuditService _auditService;

    /// <summary>
    /// Maps the request onto a new entity and hands it to the service; any exception is turned into
    /// a 400 carrying the exception message.
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(AdminSecurityRuleRequest input, CancellationToken cancellationToken)
    {
        // Checked before mapping, so a denied caller causes no mapping or storage work; this path
        // writes no audit record.
        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Create))
        {
            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
        }

        try
        {
            var entity = _mapper.Map<AdminSecurityRule>(input);
            var response = await _service.CreateAsync(entity, cancellationToken);
            // The service's ResultMessage becomes an extra message only when it is non-empty;
            // otherwise null is passed instead of an empty list.
            return ResponseHelper.CreateResponse(response, _localizer["Created"], response.ResultMessage.IsNullOrEmpty() ? null : new List<string> { response.ResultMessage });
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }
    }

    [HttpPut("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status409Conflict)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update([FromRoute] int id, AdminSecurityRuleRequest input, CancellationToken cancellationToken)
    {
        // Captured before the access check so the denial and error audit records share the same
        // action, the route id as details, and the requested name as subject.
        var securityAction = SecurityLoggableAction.AdminSecurityRuleUpdate;
        var eventDetails = id.ToString();
        var subjectName = input.Name;

        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Update))
        {
            // A denied update is audited as a failed, low-importance action before the
            // access-denied response is returned.
            await _auditService.AddSecurityAuditRecordAsync(
                securityAction: securityAction,
                actionImportance: ImportanceLevel.Low,
                subjectType: "AdminSecurityRule",
                subjectId: subjectName,
                eventDetails: eventDetails,
                resultOfAction: SecurityResultOfAction.Failed.ToString(),
                eventDetailResult: SecurityEventDetailResults.AccessDenied.ToString());

            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
        }

        try
        {
            var entity = _mapper.Map<AdminSecurityRule>(input);
            var response = await _service.UpdateAsync(id, entity, cancellationToken);

            return ResponseHelper.CreateResponse(response, _localizer["Updated"], response.ResultMessage.IsNullOrEmpty() ? null : new List<string> { response.ResultMessage });
        }
        catch (Exception e)
        {
            // The audit record stores a fixed error text, while the client response carries the
            // exception's own message.
            await _auditService.AddSecurityAuditRecordErrorAsync(
                securityAction: securityAction,
                subjectType: "AdminSecurityRule",
                subjectId: subjectName,
                eventDetails: eventDetails,
                errorMessage: "An error occurred while updating AdminSecurityRule");

            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Applies a partial change by loading the stored entity and mapping the patch request onto
    /// that same instance, so fields the mapping leaves alone keep their stored values.
    /// </summary>
    [HttpPatch("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Patch([FromRoute] int id, [FromBody] AdminSecurityRulePatchRequest input, CancellationToken cancellationToken)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Update))
        {
            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
        }

        try
        {
            var operation = await _adminSecurityRulesRepository.GetByIdAsync(id, cancellationToken);

            // Any non-OK load status, such as a missing id, is returned as the response without
            // attempting an update.
            if (operation.Status != StatusOperation.Ok)
            {
                return ResponseHelper.CreateResponse(operation);
            }

            _mapper.Map(input, operation.Result);

            // The value returned by UpdateAsync is not used; the response is built from the load
            // operation, whose Result now holds the patched values.
            await _adminSecurityRulesRepository.UpdateAsync(operation.Result.Id, operation.Result, cancellationToken);

            return ResponseHelper.CreateResponse(operation, _localizer["Patch"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Loads one rule and passes ResponseHelper a callback that swaps user ids for names through
    /// PrepareDataAsync.
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(AdminSecurityRule), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            var operation = await _adminSecurityRulesRepository.GetByIdAsync(id, cancellationToken);

            return await ResponseHelper.CreateResponseAsync(
                operation,
                async () => await PrepareDataAsync(operation.Result));
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Builds a page of rules from the repository's queryable, with newest-created first as the
    /// base order, before the request's search, ordering and filter are applied.
    /// </summary>
    [HttpPost("list")]
    [ProducesResponseType(typeof(PagedList<AdminSecurityRule>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(AdminSecurityRulePageRequest request, CancellationToken cToken)
    {
        try
        {
            var list = await (await _adminSecurityRulesRepository.GetAllQueryable())
                .OrderByDescending(x => x.DateCreated)
                .ApplySearchFilter(request, true)
                .ApplyOrdering(request)
                .ApplyFilter(request)
                .ToPagedListAsync(request, cToken);

            // Both steps mutate the entities of the current page only, so they run after paging
            // and before the matrix is reordered.
            await ReplaceUserIdWithNameAsync(list.Data);
            await ReplaceUserFilterIdWithNameAsync(list.Data);

            // The list's Map is given SortInPageOrder, which reorders each rule's Matrix by admin
            // page order.
            list.Map(SortInPageOrder);
            return Ok(list);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message, StatusCodes.Status400BadRequest);
        }
    }

    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken)
    {
        // Captured up front so every audit record written by this delete uses the same action and
        // the route id as details.
        var securityAction = SecurityLoggableAction.AdminSecurityRuleDelete;
        var eventDetails = id.ToString();

        // A denied delete is audited with no subject, because the rule has not been loaded yet.
        if (!await _accessService.IsMethodAccessible(AdminPageType.AdminSecurityRules, AllowOperationType.Delete))
        {
            await _auditService.AddSecurityAuditRecordAsync(
                securityAction: securityAction,
                actionImportance: ImportanceLevel.Low,
                subjectType: "AdminSecurityRule",
                subjectId: null,
                eventDetails: eventDetails,
                resultOfAction: SecurityResultOfAction.Failed.ToString(),
                eventDetailResult: SecurityEventDetailResults.AccessDenied.ToString());

            return ResponseHelper.CreateResponse(OperationResult.AccessDenied());
        }

        try
        {
            var securityRuleInfo = await _adminSecurityRulesRepository.GetByIdAsync(id, cancellationToken);
            // A missing rule is audited as a failed action and answered with not found, without
            // calling delete.
            if (securityRuleInfo.Result is null)
            {
                await _auditService.AddSecurityAuditRecordAsync(
                    securityAction: securityAction,
                    actionImportance: ImportanceLevel.Low,
                    subjectType: "AdminSecurityRule",
                    subjectId: null,
                    eventDetails: eventDetails,
                    resultOfAction: SecurityResultOfAction.Failed.ToString(),
                    eventDetailResult: SecurityEventDetailResults.AccessDenied.ToString());

                return ResponseHelper.CreateResponse<AdminSecurityRule>(OperationResult.NotFound(securityRuleInfo.Result));
            }
            // The loaded rule's name becomes the audit subject, falling back to an empty string.
            var subjectName = $"{securityRuleInfo?.Result?.Name ?? string.Empty}";

            var operation = await _adminSecurityRulesRepository.DeleteByIdAsync(id, cancellationToken);

            // The success record also stores a single changed parameter holding the Name from the
            // delete operation's result.
            await _auditService.AddSecurityAuditRecordAsync(
                securityAction: securityAction,
                actionImportance: ImportanceLevel.Low,
                subjectType: "AdminSecurityRule",
                subjectId: subjectName,
                eventDetails: eventDetails,
                eventParameters: ChangedParameterRecordHelper.GetOneChangeParameter(nameof(operation.Result.Name), operation.Result.Name),
                resultOfAction: SecurityResultOfAction.Success.ToString(),
                eventDetailResult: "Admin panel rule was deleted");

            return ResponseHelper.CreateResponse(operation, _localizer["Deleted"]);
        }
        catch (Exception ex)
        {
            // Unlike update, the error record here stores the exception message and has no
            // subject.
            await _auditService.AddSecurityAuditRecordErrorAsync(
                securityAction: securityAction,
                subjectType: "AdminSecurityRule",
                eventDetails: eventDetails,
                errorMessage: ex.Message);

            return ResponseHelper.ErrorResponse(ex.Message, StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Returns the AdminPages held by the persistent data service as JSON; SortInPageOrder uses the
    /// same page list to order rule matrices.
    /// </summary>
    [HttpGet("pages")]
    [ProducesResponseType(typeof(AdminPages), StatusCodes.Status200OK)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public IActionResult GetAdminPages()
    {
        return new JsonResult(_persistentDataService.AdminPages);
    }

    /// <summary>
    /// Wraps the single model in an array to reuse the batch name replacement, then returns the
    /// same instance, now mutated.
    /// </summary>
    private async Task<AdminSecurityRule> PrepareDataAsync(AdminSecurityRule model)
    {
        await ReplaceUserIdWithNameAsync(new[] { model });

        return model;
    }

    /// <summary>
    /// Collects the CreatedBy and ModifiedBy ids from all rules, drops null or empty ones, and
    /// removes duplicates so one lookup serves the whole batch. For example, two rules created by
    /// u1 and one modified by u2 give the ids u1 and u2.
    /// </summary>
    private async Task ReplaceUserIdWithNameAsync(IEnumerable<AdminSecurityRule> collection)
    {
        var ids = collection
            .SelectMany(x => new[] { x.CreatedBy, x.ModifiedBy })
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct();

        var userNamesDictionary = await _usersService.GetUserNamesByIdsDictionary(ids);

        // With no names found nothing can be replaced, so the loop is skipped.
        if (!userNamesDictionary.Any())
        {
            return;
        }

        foreach (var model in collection)
        {
            // An id with no matching name is left as it stands, so a result can mix names and raw
            // ids.
            if (!string.IsNullOrEmpty(model.CreatedBy) && userNamesDictionary.TryGetValue(model.CreatedBy, out var createdBy))
            {
                model.CreatedBy = createdBy;
            }

            if (!string.IsNullOrEmpty(model.ModifiedBy) && userNamesDictionary.TryGetValue(model.ModifiedBy, out var modifiedBy))
            {
                model.ModifiedBy = modifiedBy;
            }
        }
    }

    /// <summary>
    /// Flattens the user filters of every rule that has any, then replaces each filter's Values
    /// with the helper's result, awaiting one call per filter in turn.
    /// </summary>
    private async Task ReplaceUserFilterIdWithNameAsync(IEnumerable<AdminSecurityRule> collection)
    {
        var userFilters = collection
            .Where(x => !x.UserFilter.IsNullOrEmpty())
            .SelectMany(y => y.UserFilter);

        foreach (var filter in userFilters)
        {
            filter.Values = await SecurityFilterHelper.GetUpdatedUserFilterValuesAsync(_usersService, filter);
        }
    }

    /// <summary>
    /// An iterator, so its body runs lazily when the mapped list is enumerated. Each rule's Matrix
    /// is ordered by the position of its key in the admin page keys. Keys not found get IndexOf -1
    /// and sort first, and OrderBy is stable. For example, pages A, B, C and matrix keys C, X, A
    /// give the order X, A, C.
    /// </summary>
    private IEnumerable<AdminSecurityRule> SortInPageOrder(IEnumerable<AdminSecurityRule> collection)
    {
        var pageKeys = _persistentDataService.AdminPages.Pages.Select(p => p.Key).ToArray();

        foreach (var app in collection)
        {
            // OrderBy is deferred, so the new order is computed each time Matrix is enumerated,
            // using the captured pageKeys array.
            app.Matrix = app.Matrix.OrderBy(m => Array.IndexOf(pageKeys, m.Key));
            yield return app;
        }
    }
}
