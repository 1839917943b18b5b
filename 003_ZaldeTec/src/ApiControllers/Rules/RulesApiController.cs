/*
 * Publishes the inherited rule operations under "api/v0": paged listing, lookup, create, update,
 * delete, audit queries, associated rules and audit subject types. Each action is a one-line
 * forward to the inherited method of the same name, so this class only supplies routes, HTTP
 * verbs, response metadata and per-action attributes. The create, update and delete actions carry
 * CommunityAccess. The two audit reads carry TraceEventsCollecting. Every action is marked Private
 * in ApiTypeDescription, unlike the Public external create. The "{id:int}" route constraints mean
 * a non-integer id matches no route, so ASP.NET Core answers 404 before any action runs. The
 * CancellationToken parameters on create and update are bound by ASP.NET Core to the
 * request-aborted token.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Middlewares;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Rule;
using ZaldeTec.ViewModels.Rule.External.PostRule;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.Rules
{
    /// <summary>
    /// Methods for working with security rules.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Rules API")]
    [ApiController]
    public sealed class RulesApiController : RulesApiControllerBase
    {
        /// <summary>
        /// Same dependency list as ExternalRulesApiController, forwarded unchanged to the base
        /// constructor; this controller keeps no fields. The logger is typed
        /// ILogger&lt;RulesApiControllerBase&gt;, so its log category is the base class name rather
        /// than this controller's. The parameter order must track the base constructor, and a
        /// change there means editing both controllers' constructors.
        /// </summary>
        public RulesApiController(ZaldeTecDatabaseContext db,
                                    IStringLocalizer<SharedResource> localizer,
                                    ISecurityRuleService securityRuleService,
                                    IAuditService auditService,
                                    ILogger<RulesApiControllerBase> logger,
                                    IAdminAccessRelationshipsService accessService,
                                    IBackgroundProcessing backgroundProcessing,
                                    IMapper mapper,
                                    IAccessAuditor accessAuditor,
                                    IUsersService usersService,
                                    ISecurityRuleCacheService securityRuleCacheService,
                                    ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
            : base(db, localizer, securityRuleService, auditService, logger, accessService, backgroundProcessing, mapper, accessAuditor, usersService, securityRuleCacheService, traceEventsLogger)
        { }

        /// <summary>
        /// Method to get rule page.
        /// </summary>
        /// <param name="request">Rule filter parameters with paging.</param>
        [ProducesResponseType(200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpPost("rules/list")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetRulePageAsync([FromBody] SecurityRulePageRequest request)
            => base.GetRulePageAsync(request);

        /// <summary>
        /// Method to get rule by id.
        /// </summary>
        /// <param name="id">the id of the rule.</param>
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpGet("rule/{id:int}")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetRuleById([FromRoute] int id) => base.GetRuleById(id);

        ///<summary>
        ///Method to add security rule.
        ///</summary>
        ///<param name="securityRule">Security Rule to add.</param>
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpPost("rule")]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> AddSecurityRuleAsync([FromBody] RuleRequestModel securityRule, CancellationToken cToken = default)
            => base.AddSecurityRuleAsync(securityRule, cToken);

        /// <summary>
        /// Update an existing security rule.
        /// </summary>
        /// <param name="id">The id of the security rule.</param>
        /// <param name="input">The new state of the security rule.</param>
        [ProducesResponseType(200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpPut("rule/{id:int}")]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> UpdateSecurityRule([FromRoute] int id, [FromBody] RuleRequestModel input, CancellationToken cancellationToken)
            => base.UpdateSecurityRule(id, input, cancellationToken);

        /// <summary>
        /// Method to delete an security rule by id.
        /// </summary>
        /// <param name="id">The id of the rule.</param>
        [ProducesResponseType(200)]
        [ProducesResponseType(204)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpDelete("rule/{id:int}")]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> DeleteRule([FromRoute] int id) => base.DeleteRule(id);

        /// <summary>
        /// Method to get audit rules.
        /// </summary>
        /// <param name="request">The rule audit request model.</param>
        [ProducesResponseType(typeof(RulesAuditResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [HttpPost("rules/audit")]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetAuditRules([FromBody] RulesAuditRequest request)
            => base.GetAuditRules(request);

        /// <summary>
        /// Method to get rule associated.
        /// </summary>
        /// <param name="request">The rule associated request model.</param>
        [ProducesResponseType(typeof(IEnumerable<RuleAssociatedResponse>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [HttpPost("rules/associated")]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetAssociatedRules([FromBody] RulesAssociatedRequest request)
            => base.GetAssociatedRules(request);

        /// <summary>
        /// Method to get audit types subjects.
        /// </summary>
        [ProducesResponseType(typeof(IEnumerable<IdValue<int, string>>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpGet("rules/audit/types-subjects")]
        [TraceEventsCollecting]
        [ApiTypeDescription(ApiAccessType.Private)]
        public Task<IActionResult> GetTypesAuditSubjectsAsync() => base.GetTypesAuditSubjectsAsync();
    }
}
