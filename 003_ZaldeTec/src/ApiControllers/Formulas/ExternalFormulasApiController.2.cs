/*
 * Exposes the aggregate function listing under the external v0 route, behind Bearer authentication
 * and the CheckBlockedTokens filter. Its single action hides the inherited method with new and
 * passes the optional data type filter straight to FormulasApiControllerBase, so all filtering and
 * response shaping happen there.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Formula;

namespace ZaldeTec.ApiControllers.Formulas;

[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/external/v0")]
[Consumes("application/json")]
[Produces("application/json")]
[Microsoft.AspNetCore.Http.Tags("Formulas External API")]
public sealed class ExternalFormulasApiController : FormulasApiControllerBase
{
    /// <summary>
    /// The localizer is typed on FormulasApiController rather than this class, and all four
    /// dependencies go to the base unchanged.
    /// </summary>
    public ExternalFormulasApiController(IStringLocalizer<FormulasApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IMapper mapper,
        IReadOnlyFunctionsRepository functionsRepository) : base(localizer, localizerShared, mapper, functionsRepository)
    {
    }

    /// <summary>
    /// Gets a list of available aggregate functions with optional dataType filtering
    /// </summary>
    /// <param name="dataType">Optional data type filter</param>
    [HttpGet("functions")]
    [ProducesResponseType(typeof(DataBodyResponse<List<FunctionViewModel>>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public new ActionResult GetAggregationFunctions([FromQuery(Name = "field_data_type")] DataSetFieldDataType? dataType)
    {
        // The explicit base call is required because new hides the inherited method, and an
        // unqualified call here would recurse into this action.
        return base.GetAggregationFunctions(dataType);
    }
}
