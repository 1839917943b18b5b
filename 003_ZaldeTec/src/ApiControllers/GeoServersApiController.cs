/*
 * Serves read-only HTTP endpoints for geo servers: a list of all servers, one server by id, and
 * one server's layer tree. Each action awaits an IGeoServersService call. It then passes the
 * service result and a mapping lambda to ResponseHelper.CreateResponse, which builds the reply,
 * while AutoMapper turns the domain data into view models. Exceptions become error responses that
 * carry their message. The tree action is the exception: when the service reports a missing token
 * that calls for a redirect, it redirects to a token-creation endpoint instead.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.GeoServers;
using ZaldeTec.ViewModels.GeoServers.Layers;

namespace ZaldeTec.ApiControllers;

/// <summary>
/// Every action requires Bearer authentication and exchanges JSON bodies.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/geoservers")]
[Produces(System.Net.Mime.MediaTypeNames.Application.Json)]
[Consumes(System.Net.Mime.MediaTypeNames.Application.Json)]
[Tags("Geo servers API")]
public sealed class GeoServersApiController : ControllerBase
{
    #region Variables

    /// <summary>
    /// All four dependencies come from dependency injection through the constructor and are never
    /// reassigned.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IGeoServersService               _geoServersService;
    private readonly IMapper                          _mapper;
    private readonly ILogger<GeoServersApiController> _logger;

    #endregion

    #region Constructor

    public GeoServersApiController(IStringLocalizer<SharedResource> localizer,
        IGeoServersService geoServersService, IMapper mapper, ILogger<GeoServersApiController> logger)
    {
        _localizer         = localizer;
        _geoServersService = geoServersService;
        _mapper            = mapper;
        _logger            = logger;
    }

    #endregion

    #region Actions

    [HttpGet]
    [ProducesResponseType(typeof(List<AdminGeoServerViewModel<IServerSettingViewModel>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse),                           StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse),                           StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    [TicketUser]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        try
        {
            // The list endpoint always asks the service for the GeoServer type only. Because the
            // switch below matches on this constant, changing it to another enum value would reach
            // the throwing arm.
            const GeoServerType tempType = GeoServerType.GeoServer;
            var result = await _geoServersService.GetAllAsync(tempType);
            // Mapping is handed over as a delegate instead of being done here, so ResponseHelper
            // decides whether to run it. The null-forgiving operator only silences the compiler's
            // null warning on Result.
            return ResponseHelper.CreateResponse(result, () => tempType switch 
                {
                    GeoServerType.GeoServer => _mapper.Map<List<GeoServerViewModel<GeoServerSettingViewModel>>>(result.Result!),
                    _ => throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"])
                }
            );
        }
        catch (Exception e)
        {
            // This also catches UnknownGeoServerTypeException when the mapping lambda throws it
            // inside CreateResponse, so the localized message reaches the client as an error
            // response.
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpGet("{id}")]
    [ProducesResponseType(typeof(List<GeoServerViewModel<IServerSettingViewModel>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            var result = await _geoServersService.GetAsync(id, cancellationToken);
            // The view model is picked from the loaded server's own Type rather than a fixed
            // constant, so a stored server of an unmapped type throws here.
            return ResponseHelper.CreateResponse(result, () => result.Result!.Type switch
                {
                    GeoServerType.GeoServer => _mapper.Map<GeoServerViewModel<GeoServerSettingViewModel>>(result.Result),
                    _ => throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"])
                }
            );
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    [HttpGet("{id}/tree")]
    [ProducesResponseType(typeof(List<NodeLayerViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(Core.Responses.ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetLayersTree([FromRoute] int id, CancellationToken cancellationToken)
    {
        try
        {
            // The service returns the layer graph, and the mapper flattens it into a list of
            // NodeLayerViewModel nodes.
            var result = await _geoServersService.GetLayersGraphAsync(id, cancellationToken);
            return ResponseHelper.CreateResponse(result,
                () => _mapper.Map<List<NodeLayerViewModel>>(result.Result!)
            );
        }
        catch (TokenMissingException e) when(e.Action == ActionReceiveToken.Redirect)
        {
            // The when filter sends only tokens whose action is Redirect here; any other
            // TokenMissingException falls through to the general catch below.
            _logger.LogTrace("Redirect to get TGS for external service.");
            // RedirectPreserveMethod keeps the GET method across the redirect. The callback link
            // points back to this same tree route for the same id, and the exception's MemoryKey
            // is forwarded so the token endpoint can pair its result with this request.
            return RedirectPreserveMethod("/api/v0/create-token-to-external-resource" +
                                          $"?callbackLink=/api/v0/geoservers/{id}/tree" +
                                          $"&memoryKey={e.MemoryKey}");
        }
        catch (Exception e)
        {
            // Service, mapping and other failures all end up as a generic error response built
            // from the exception message.
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }
    
    #endregion
}
