/*
 * Exposes the rule-creation endpoint for outside callers under "api/external/v0/rule". The handler
 * converts the external request model with ToSecurityRule and passes it to the inherited
 * AddSecurityRuleAsync, so validation, saving and access checks happen there. It then rewraps a
 * successful result into the external response shape with ToExternalRuleResponse. Any other
 * outcome is returned unchanged. The class-level Bearer authorization and CheckBlockedTokens
 * attributes apply before the handler runs.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Middlewares;
using ZaldeTec.Services.Interfaces;
using IAuditService = ZaldeTec.Audit.Services.Interfaces.IAuditService;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Common.External;
using ZaldeTec.ViewModels.Rule.External.PostRule;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.Rules
{
    /// <summary>
    /// External methods for working with rules.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/external/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Rules External API")]
    [ApiController]
    public sealed class ExternalRulesApiController : RulesApiControllerBase
    {
        /// <summary>
        /// Adds no state of its own and hands every dependency to the base constructor in the
        /// base's parameter order. A new dependency on the base therefore means editing this
        /// constructor as well.
        /// </summary>
        public ExternalRulesApiController(ZaldeTecDatabaseContext db,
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
        /// Метод для добавления правила безопасности.
        /// </summary>
        /// <param name="securityRule">Правило безопасности.</param>
        [ProducesResponseType(typeof(ExternalSuccessWithDataResponse<ExternalRuleResponse>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [HttpPost("rule")]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Public)]
        public async Task<IActionResult> AddSecurityRuleAsync([FromBody] ExternalRuleRequest securityRule, CancellationToken cToken = default)
        {
            // The explicit base call picks the inherited overload rather than this method, whose
            // parameter type differs. The cancellation token is passed along so an aborted request
            // can stop the work.
            IActionResult response = await base.AddSecurityRuleAsync(securityRule.ToSecurityRule(), cToken);
            // The result is rewrapped only when both checks hold: the result is OkObjectResult and
            // its value is SuccessWithDataResponse<SecurityRule>. A 200 whose value has any other
            // type fails the pattern and reaches the caller in the base shape, not the
            // ExternalSuccessWithDataResponse declared above.
            if (response is OkObjectResult okResult && okResult.Value is SuccessWithDataResponse<SecurityRule> res)
                return Ok(res.ToExternalRuleResponse());

            // Non-success results, such as a 403 ErrorResponse, are passed through untouched.
            return response;
        }
    }
}
