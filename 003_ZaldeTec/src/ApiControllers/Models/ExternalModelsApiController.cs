/*
 * Serves model relationships to external callers under the api/external/v0/ prefix, authenticated
 * with Bearer tokens. The action delegates the lookup to the base controller, then converts a
 * successful list into external response objects. Any other result is passed through unchanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Services;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Relations;
using ZaldeTec.ViewModels.Relations.External.GetModelRelationships;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeTec.ApiControllers.Models;

[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0/")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Models External API")]
[ApiController]
public sealed class ExternalModelsApiController : ModelsApiControllerBase
{
    /// <summary>
    /// Controller used for returning metadata models for External layout app.
    /// </summary>
    public ExternalModelsApiController(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<ModelsApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        ModelService modelService,
        ModelRelationshipsAccessCheckingServiceProxy modelRelationshipsService,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger
    )
        : base(db, localizer, localizerShared, modelService, modelRelationshipsService, traceEventsLogger)
    {
    }

    /// <summary>
    /// The full route is api/external/v0/model-relationships, with the application read from the
    /// application_id query parameter; "new" hides the base method, so this version handles the
    /// route.
    /// </summary>
    [HttpGet("model-relationships")]
    [ProducesResponseType(typeof(IEnumerable<ExternalModelRelationshipResponse>), StatusCodes.Status200OK)]
    public async new Task<IActionResult> GetModelRelationships([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
    {
        // Lookup, access checks and error results all come from the base implementation.
        IActionResult response = await base.GetModelRelationships(applicationId, cToken);
        // Mapping happens only when the base returned 200 OK carrying ModelRelationshipViewModel
        // items.
        if (response is OkObjectResult okObjectResult && okObjectResult.Value is IEnumerable<ModelRelationshipViewModel> models)
        {
            // Select is deferred, so each item is mapped while the response is serialized.
            return Ok(
                models.Select(relationship => ExternalModelRelationshipResponseMapper.ToExternalModelRelationshipResponse(relationship))
            );
        }

        // Non-OK results and unexpected payload types reach the caller exactly as the base
        // produced them.
        return response;
    }
}
