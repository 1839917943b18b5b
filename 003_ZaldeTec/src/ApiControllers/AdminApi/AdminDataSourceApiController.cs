/*
 * Serves one admin endpoint that reports which communities, folders and applications are linked to
 * a data source. The action first asks the admin access service whether the caller may use the
 * special API page. It then asks the data source service for the related data and turns the
 * returned operation status into an HTTP response. On success, AutoMapper maps the service result
 * into the view model.
 */
using System.Net.Mime;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Swagger.Attributes.ApiType;
using AutoMapper;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSource.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi;

/// <summary>
/// Requests need a valid JWT bearer token and must pass the blocked-token check before the action
/// runs.
/// </summary>
[Authorize(AuthenticationSchemes = JwtBearerDefaults.AuthenticationScheme)]
[CheckBlockedTokens]
[ApiController]
[Route("api/v0")]
[Consumes(MediaTypeNames.Application.Json)]
[Produces(MediaTypeNames.Application.Json)]
[Tags("Admin DataSource API")]
public class AdminDataSourceApiController : ControllerBase
{
    /// <summary>
    /// Used only on success, to turn the service's related-data result into
    /// AdminDataSourceRelatedViewModel.
    /// </summary>
    private readonly IMapper _mapper;
	private readonly IDataSourceService _dataSourceService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAdminAccessRelationshipsService _accessService;

    public AdminDataSourceApiController(IMapper mapper,
        IDataSourceService dataSourceService,
        IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService accessService)
    {
        this._mapper = mapper;
        _localizerShared = localizerShared;
        _dataSourceService = dataSourceService;
        _accessService = accessService;
    }

    /// <summary>
    /// Получить связанные с источником данных комьюнити, папки и приложения.
    /// Возвращает только уникальные данные. Например, если источник используется в 10 приложениях, каждое из которых расположено в трёх папках и не входит ни в одно из комьюнити, то будут возвращены значения "0" для коммьюнити и 
    /// тройки уникальных папок.
    /// </summary>
    /// <param name="id">ID источника данных</param>
    /// <returns></returns>
    [HttpGet("admin/datasource/{id}")]
    [ProducesResponseType(typeof(AdminDataSourceRelatedViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ApiTypeDescription(ApiAccessType.Private)]
    public async Task<IActionResult> GetDataSourceAsync([FromRoute] int id)
    {
        // The permission gate is checked before the service is called. A caller without the
        // SpecialAPI permission for the Create operation gets 403 with no data source lookup, even
        // when the id does not exist.
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
        }

        var result = await _dataSourceService.GetAdminDataSourceRelatedAsync(id);
        // Each status gets its own response: AccessDenied gives 403, NotFound gives 404 with the
        // data source message, and Exception gives 400 carrying the exception message. Any other
        // status value throws ArgumentOutOfRangeException instead of producing a response.
        return result.Status switch 
        {
            StatusOperation.Success => Ok(_mapper.Map<AdminDataSourceRelatedViewModel>(result.Result)),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden),
            StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared["DataSourceIsNotFound"], StatusCodes.Status404NotFound),
            StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message, null)),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }
}
