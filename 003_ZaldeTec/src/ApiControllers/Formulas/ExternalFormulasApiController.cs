/*
 * Serves the list of aggregation functions on the external API route by reusing the base
 * controller's lookup and reshaping only its successful payload into the external response type.
 * Callers need a bearer token that also passes the blocked-token check.
 */
using System.Collections.Generic;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Formula;
using ZaldeTec.ViewModels.Formula.External.GetFunctions;

namespace ZaldeTec.ApiControllers.Formulas
{
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [ApiController]
    [Route("api/external/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Formulas External API")]
    public sealed class ExternalFormulasApiController : FormulasApiControllerBase
    {
        public ExternalFormulasApiController(IStringLocalizer<FormulasApiController> localizer, IStringLocalizer<SharedResource> localizerShared,
            IMapper mapper, IReadOnlyFunctionsRepository functionsRepository)
            : base(localizer, localizerShared, mapper, functionsRepository)
        { }

        [HttpGet("functions")]
        [ProducesResponseType(typeof(ExternalFunctionsResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new ActionResult GetAggregationFunctions([FromQuery(Name = "field_data_type")] ZaldeTec.Core.Enums.DataSetFieldDataType? dataType)
        {
            var result = base.GetAggregationFunctions(dataType);
            // Only a 200 result carrying a DataBodyResponse of FunctionViewModel list is
            // converted. Any other result, such as a 400 error, is returned unchanged.
            if (result is OkObjectResult { Value: SerializationTypes.Responses.Common.DataBodyResponse<List<FunctionViewModel>> viewModel })
                return Ok(viewModel.ToExternalFunctionsResponse());
            else return result;
        }
    }
}
