/*
 * Provides read-only HTTP endpoints for geo servers: a list of all servers, one server by id, and
 * one server's layer tree. Each action awaits the geo servers service and hands CreateResponse a
 * lambda that maps the service result to view models with AutoMapper. Any exception thrown along
 * the way becomes a 400 error carrying its message. The tree action also turns a token-missing
 * exception marked for redirect into a redirect to the token-creation endpoint.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using NLog;
using ZaldeTec.Core.Responses;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Exceptions.GeoServer.GeoServer;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Settings.Extensions.Exceptions;
using ZaldeTec.Settings.Services.Interfaces;
using ZaldeTec.ViewModels.GeoServers;
using ZaldeTec.ViewModels.GeoServers.Layers;
using Microsoft.AspNetCore.Authorization;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Bearer authentication, the blocked-token check and JSON in and out apply to every action in this
/// class.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController, Route("api/v0/geoservers"), Consumes("application/json"), Produces("application/json")]
[Tags("Geo servers API")]
public sealed class GeoServersApiController(IStringLocalizer<GeoServer> localizer,
                                            IGeoServersService geoServersService,
                                            IMapper mapper,
                                            ILogger<GeoServersApiController> logger)
    : ControllerBase
{
    /// <summary>
    /// Of the three actions, only this list action also carries TicketUser on top of the
    /// class-level checks.
    /// </summary>
    [HttpGet]
    [TicketUser]
    [ProducesResponseType(typeof(List<AdminGeoServerViewModel<IServerSettingViewModel>>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        try
        {
            // typeTemp is fixed to GeoServer, so the switch below always maps to GeoServer view
            // models and its throwing arm is not reached.
            var typeTemp = GeoServerType.GeoServer;
            var result = await geoServersService.GetAllAsync(GeoServerType.GeoServer);
            return result.CreateResponse(() => typeTemp switch
            {
                GeoServerType.GeoServer => mapper.Map<List<GeoServerViewModel<GeoServerSettingViewModel>>>(result.Result),
                _ => throw new UnknownGeoServerTypeException(localizer["UnknownGeoServerType"])
            });
        }
        catch (Exception e)
        {
            // Every exception, including a mapping failure raised inside CreateResponse, is
            // reported as a 400 with the exception message.
            return e.Message.ErrorResponse(StatusCodes.Status400BadRequest);
        }
    }
    
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(List<GeoServerViewModel<IServerSettingViewModel>>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            var result = await geoServersService.GetAsync(id, cancellationToken);
            // The mapping follows the Type stored on the fetched server, so a non-GeoServer type
            // throws UnknownGeoServerTypeException, which the catch below turns into a 400.
            return result.CreateResponse(() => result.Result.Type switch
            {
                GeoServerType.GeoServer => mapper.Map<GeoServerViewModel<GeoServerSettingViewModel>>(result.Result),
                _ => throw new UnknownGeoServerTypeException(localizer["UnknownGeoServerType"])
            });
        }
        catch (Exception e)
        {
            return e.Message.ErrorResponse(StatusCodes.Status400BadRequest);
        }
    }

    [HttpGet("{id}/tree")]
    [ProducesResponseType(typeof(List<NodeLayerViewModel>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetLayersTree([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            var result = await geoServersService.GetLayersGraphAsync(id, cancellationToken);
            return result.CreateResponse(() => mapper.Map<List<NodeLayerViewModel>>(result.Result));
        }
        catch (TokenMissingException exception) when (exception.Action == Models.Enums.ActionReceiveToken.Redirect)
        {
            // Only a TokenMissingException whose Action is Redirect reaches this branch; other
            // token errors fall to the general catch and return 400.
            logger.LogTrace("Redirect to get TGS for external service.");
            
            // RedirectPreserveMethod keeps the GET and passes the exception's MemoryKey; for id 5
            // the callbackLink is /api/v0/geoservers/5/tree, which points back to this action.
            return RedirectPreserveMethod($"/api/v0/create-token-to-external-resource?callbackLink=/api/v0/geoservers/{id}/tree&memoryKey={exception.MemoryKey}");
        }
        catch (Exception e)
        {
            return e.Message.ErrorResponse(StatusCodes.Status400BadRequest);
        }
    }
}
