/*
 * Exposes create, read, update, delete and list endpoints for useful links under
 * api/v0/useful-links, reachable only with a JWT bearer token. Each single-link action asks the
 * admin access service whether the UsefulLinks page allows the needed operation. Where a body is
 * sent, the action maps it to a UsefulLink entity with AutoMapper and passes it to
 * UsefulLinksService. ResponseHelper then turns the service's operation result into an HTTP
 * response, with a localized message for writes. The list endpoint skips the access check,
 * consults the useful-links settings group instead, and materializes the chosen query in
 * PrepareData. Any exception inside an action becomes an error response carrying the exception
 * message.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Infrastructure.Helpers;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.Responses;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.Services;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.UsefulLink;

namespace ZaldeTec.ApiControllers;
/// <summary>
/// Authentication is limited to the JWT bearer scheme, and the Consumes and Produces attributes
/// restrict request and response bodies to the JSON content type for every action below.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0/useful-links")]
[Consumes(UtilConsts.ApplicationJsonContentType)]
[Produces(UtilConsts.ApplicationJsonContentType)]
[Tags("Useful links API")]
public sealed class UsefulLinksApiController : ControllerBase
{
    /// <summary>
    /// Turns UsefulLinkRequest bodies into UsefulLink entities, and lists of entities into
    /// UsefulLinkResponse items.
    /// </summary>
    private readonly IMapper _mapper;
    /// <summary>
    /// Supplies the success texts under the UsefulLink.Created, UsefulLink.Updated and
    /// UsefulLink.Deleted keys.
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly UsefulLinksService _usefulLinksService;
    /// <summary>
    /// Read only by the list endpoint, to learn whether useful links are switched on.
    /// </summary>
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Decides, per admin page and operation type, whether the caller may proceed; consulted by
    /// every action except the list.
    /// </summary>
    private readonly IAdminAccessRelationshipsService _accessService;
    public UsefulLinksApiController(IMapper mapper,
        IStringLocalizer<SharedResource> localizer,
        UsefulLinksService usefulLinksService,
        ISettingsService settingsService,
        IAdminAccessRelationshipsService accessService)
    {
        _mapper = mapper;
        _localizer = localizer;
        _usefulLinksService = usefulLinksService;
        _settingsService = settingsService;
        _accessService = accessService;
    }
    
    /// <summary>
    /// Create useful link<br/>
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Create(
        UsefulLinkRequest input)
    {
        try
        {
            // Creation is gated on the Update operation type rather than a separate one, so any
            // caller allowed to update useful links may also create them.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.UsefulLinks, AllowOperationType.Update);

            if (!isAccessible)
            {
                // Denial is returned through the same helper as service results rather than
                // thrown, so it never reaches the catch block.
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
            }

            var model = _mapper.Map<UsefulLink>(input);
            
            // CreateResponse receives the service's operation result together with the localized
            // text and decides the status from that result.
            var result = await _usefulLinksService.CreateAsync(model);
            
            return ResponseHelper.CreateResponse(result,
                _localizer["UsefulLink.Created"]);
        }
        catch (Exception e)
        {
            // An exception from the access check, the mapping or the service is reduced to its
            // message in an error response.
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    /// <summary>
    /// Update useful link<br/>
    /// </summary>
    [HttpPut("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Update(
        [FromRoute] int id,
        UsefulLinkRequest input)
    {
        try
        {
            // Uses the same permission as Create; the record key UpdateAsync receives is the route
            // id, not anything carried in the body.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.UsefulLinks, AllowOperationType.Update);

            if (!isAccessible)
            {
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
            }

            var model = _mapper.Map<UsefulLink>(input);
            
            var result = await _usefulLinksService.UpdateAsync(id, model);
            
            return ResponseHelper.CreateResponse(result,
                _localizer["UsefulLink.Updated"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }

    /// <summary>
    /// Useful link<br/>
    /// </summary>
    [HttpGet("{id}")]
    [ProducesResponseType(typeof(UsefulLinkResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get([FromRoute] int id) 
    {
        try
        {
            // Only the Read operation type is required to fetch a single link.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.UsefulLinks, AllowOperationType.Read);

            if (!isAccessible)
            {
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
            }

            var result = await _usefulLinksService.GetAsync(id);
            
            // No message is passed, so the response holds only what CreateResponse builds from the
            // result.
            return ResponseHelper.CreateResponse(result);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }
    
    /// <summary>
    /// Delete useful link<br/>
    /// </summary>
    [HttpDelete("{id}")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [CommunityAccess]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Delete([FromRoute] int id) 
    {
        try
        {
            // Delete checks its own Delete operation type, unlike Create, which shares Update.
            var isAccessible = await _accessService.IsMethodAccessible(AdminPageType.UsefulLinks, AllowOperationType.Delete);

            if (!isAccessible)
            {
                return ResponseHelper.CreateNotSuccessResponse(OperationResult.AccessDenied());
            }

            var result = await _usefulLinksService.DeleteAsync(id);
            
            return ResponseHelper.CreateResponse(result,
                _localizer["UsefulLink.Deleted"]);
        }
        catch (Exception e)
        {
            return ResponseHelper.ErrorResponse(e.Message);
        }
    }
    
     /// <summary>
    /// Useful links list<br/>
    /// </summary>
    /// <param name="enabled">Only enabled links</param>
    [HttpGet]
    [ProducesResponseType(typeof(UsefulLinksArrayViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> Get(bool enabled = false)
        {
            try
            {
                // Reads the Enabled entry of the UsefulSettings group as a bool; an exception
                // while reading it is caught below like any other.
                var isUsefulLinkSettingsEnabled = _settingsService.GetSettingsByGroup<UsefulSettings>().Enabled.GetValue<bool>();

                // When the feature is off, callers get a 200 with an empty view model instead of
                // an error, and no link query is built.
                if (!isUsefulLinkSettingsEnabled)
                {
                    return new JsonResult(new UsefulLinksArrayViewModel())
                    {
                        StatusCode = StatusCodes.Status200OK
                    };
                }
                
                IOperationResult<IQueryable<UsefulLink>> operation;

                // With enabled=true, only enabled links are queried. The default of false lists
                // every link, so a bare GET on api/v0/useful-links returns all of them.
                operation = enabled ? _usefulLinksService.GetOnlyEnabledLinks() :
                     _usefulLinksService.GetAll();

                // PrepareData is passed as a delegate that captures the operation, so the query is
                // run and mapped only when ResponseHelper invokes it.
                return await ResponseHelper.CreateResponseAsync(operation, () => PrepareData(operation));
            }
            catch (Exception e)
            {
                return ResponseHelper.ErrorResponse(e.Message);
            }
        }
    
        /// <summary>
        /// Runs the query asynchronously, so the database work happens here. It then maps each
        /// UsefulLink to a UsefulLinkResponse and wraps the list in the view model's Data property.
        /// </summary>
        private async Task<UsefulLinksArrayViewModel> PrepareData(IOperationResult<IQueryable<UsefulLink>> operation)
        {
            // ToListAsync is the EF Core extension, so the queryable must come from an EF Core
            // provider for this call to succeed.
            var ideas = await operation.Result.ToListAsync();

            var newIdeas = _mapper.Map<List<UsefulLinkResponse>>(ideas);
            
            return new UsefulLinksArrayViewModel()
            {
                Data = newIdeas,
            };
        }
}
