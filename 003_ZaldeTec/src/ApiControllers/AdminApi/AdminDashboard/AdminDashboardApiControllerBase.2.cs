/*
 * Holds the admin dashboard actions that derived controllers expose. Each method first asks
 * IAdminAccessRelationshipsService whether the Special API page allows the Create operation. It
 * then calls DashboardManagerService and translates the returned StatusOperation into an HTTP
 * response. Creation maps the request to a Dashboard entity with AutoMapper before handing it to
 * the service. Retrieval maps the service result back to AdminDashboardRelatedViewModel.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.RepositoryService;
using AutoMapper;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.DashboardDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDashboard;

public abstract class AdminDashboardApiControllerBase : ControllerBase
{
    /// <summary>
    /// These are set once by the constructor from the derived controller's injected services and
    /// are only read afterwards.
    /// </summary>
    private readonly DashboardManagerService _dashboardManagerService;
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<DashboardsApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IAdminAccessRelationshipsService _accessService;

    protected AdminDashboardApiControllerBase(
        DashboardManagerService dashboardManagerService, 
        IMapper mapper, 
        IStringLocalizer<DashboardsApiController> localizer,
        IStringLocalizer<SharedResource> localizerShared,
        IAdminAccessRelationshipsService accessService)
    {
        _dashboardManagerService = dashboardManagerService;
        _mapper = mapper;
        _localizer = localizer;
        _localizerShared = localizerShared;
        _accessService = accessService;
    }

    /// <summary>
    /// Access denial returns 403 before any mapping or service call. Otherwise the service outcome
    /// selects 200, 403, 404 or 400.
    /// </summary>
    public async Task<IActionResult> CreateDashboardAsync([FromRoute] string id, [FromBody] CreateDashboardByAdminRequest input, CancellationToken cancellationToken)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        }
        
        // The user id from the route is not part of the mapped entity; it goes to the service as a
        // separate argument.
        var dashboard = _mapper.Map<Dashboard>(input);
        var result = await _dashboardManagerService.CreateDashboardByAdminAsync(id, dashboard, cancellationToken);
        
        // The ResourceNotFound message is formatted with the arguments "User" and the route id.
        // Any status outside the four handled values throws ArgumentOutOfRangeException instead of
        // producing a response.
        return result.Status switch
        {
            StatusOperation.Success => ResponseHelper.CreateResponse(result,
                _localizer["DashboardWasCreatedSuccessfully"]),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                StatusCodes.Status403Forbidden),
            StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "User", id].ToString(), 
                StatusCodes.Status404NotFound),
            StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
    
    /// <summary>
    /// Uses the same Special API Create access check as CreateDashboardAsync, then returns the
    /// mapped view model with 200 on success.
    /// </summary>
    public async Task<IActionResult> GetDashboardAsync([FromRoute] int id)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
        }
        
        var result = await _dashboardManagerService.GetAdminDashboardRelatedAsync(id);
        
        // Not-found uses the dashboard localizer's DashboardIsNotFound key rather than the shared
        // ResourceNotFound message. An Exception status puts the exception message in a 400 body.
        return result.Status switch
        {
            StatusOperation.Success => Ok(_mapper.Map<AdminDashboardRelatedViewModel>(result.Result)),
            StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden),
            StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizer["DashboardIsNotFound"], StatusCodes.Status404NotFound),
            StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
