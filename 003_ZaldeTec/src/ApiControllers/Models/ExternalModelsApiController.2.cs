/*
 * Serves the model-relationships lookup on the external API route by handing each request straight
 * to the shared base controller, which gets all its dependencies through this class's constructor.
 */
using AutoMapper;
using Clickhouse.Dapper.ADO.NullableParameter;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.FeatureManagement.Mvc;
using ZaldeTec.ApiControllers.Models.Requests;
using ZaldeTec.ApiControllers;
using ZaldeTec.ValidationRules.AppModels;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.AppModels;
using ZaldeTec.Swagger.Attributes.Accesses;
using ZaldeTec.Locale.Resources.ApiControllers;
using System.Net;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.Services;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.AppModels.Proxy;
using ZaldeTec.ViewModels.AppModelRelationships;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.ApiControllers.Models
{
    [Authorize(AuthenticationSchemes = ZaldeTec.Models.Config.TokenConfig.AuthenticationSchemeName)]
    [CheckBlockedTokens]
    [Route("api/external/v0/")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Models External API")]
    [ApiController]
    public sealed class ExternalModelsApiController : ModelsApiControllerBase
    {
        /// <summary>
        /// All five dependencies are passed unchanged to ModelsApiControllerBase, and this class
        /// keeps no state of its own.
        /// </summary>
        public ExternalModelsApiController(ZaldeTecDatabaseContext db, IStringLocalizer<ModelsApiController> localizer, IStringLocalizer<SharedResource> localizerShared, ModelService modelService, ModelRelationshipsAccessCheckingServiceProxy modelRelationshipsService) : base(db, localizer, localizerShared, modelService, modelRelationshipsService)
        {
        }

        /// <summary>
        /// With the class route, this answers GET
        /// api/external/v0/model-relationships?application_id=..., where the snake_case query key
        /// binds to applicationId.
        /// </summary>
        [HttpGet("model-relationships")]
        public Task<IActionResult> GetModelRelationships([FromQuery(Name = "application_id")] Guid applicationId, CancellationToken cToken = default)
        {
            // The base qualifier is required because this method has the same name and parameters
            // as the inherited one, so an unqualified call would bind to itself and recurse.
            return base.GetModelRelationships(applicationId, cToken);
        }
    }
}
