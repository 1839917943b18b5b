/*
 * Implements the admin dashboard actions that derived controllers expose over HTTP. Each action
 * first asks the admin access service whether the SpecialAPI page allows the Create operation, and
 * returns 403 if not. It then calls DashboardManagerService and turns the returned StatusOperation
 * into an HTTP result with localized messages. Creation also normalizes and validates an optional
 * Base64 icon, then builds a Dashboard entity through CreateDashboard. It passes that entity to
 * the service with the user id and application id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Dashboards;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Dashboard.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDashboard
{
    public abstract class AdminDashboardApiControllerBase : ControllerBase
    {
        /// <summary>
        /// Set once in the constructor and only read afterwards; _filesService is used just for
        /// icon validation and _mapper just for the GET result.
        /// </summary>
        private readonly DashboardManagerService _dashboardManagerService;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer<DashboardsApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IFilesService _filesService;

        protected AdminDashboardApiControllerBase(
            DashboardManagerService dashboardManagerService,
            IMapper mapper,
            IStringLocalizer<DashboardsApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService,
            IFilesService filesService)
        {
            _dashboardManagerService = dashboardManagerService;
            _mapper = mapper;
            _localizer = localizer;
            _localizerShared = localizerShared;
            _accessService = accessService;
            _filesService = filesService;
        }

        #region Dashboard Service
        /// <summary>
        /// Order matters: the icon must be checked and decoded before CreateDashboard runs, because
        /// the entity copies IconFileArray rather than the raw icon text.
        /// </summary>
        protected async Task<IActionResult> CreateDashboardAsync([FromRoute] string id, [FromBody] CreateDashboardByAdminRequest input, CancellationToken cancellationToken)
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create,
                    cToken: default))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            // The literal text "string" is treated as no icon, so it is cleared instead of being
            // sent to Base64 validation; the ?. lets a request with no Element pass through.
            if (string.Equals(input.Element?.Icon, "string", StringComparison.Ordinal))
            {
                input.Element.Icon = null;
            }

            if (!string.IsNullOrEmpty(input.Element?.Icon))
            {
                // A result whose Status is Exception becomes a 400 with the localized
                // WrongBase64Format message naming the icon field; otherwise its Result holds the
                // bytes stored on the request.
                var iconValidate = _filesService.CheckFileIcon(input.Element.Icon);
                if (iconValidate.Status == StatusOperation.Exception)
                {
                    return BadRequest(new ErrorResponse(_localizer["WrongBase64Format", "icon"].ToString()));
                }

                input.Element.IconFileArray = iconValidate.Result;
            }

            var dashboard = CreateDashboard(input);
            
            
            var operationResult = await _dashboardManagerService.CreateDashboardByAdminAsync(id, input.ApplicationId, dashboard, cancellationToken);

            // Success wraps the result with a creation message; NotFound reports the route user id
            // as the missing User; any status not listed throws ArgumentOutOfRangeException
            // instead of returning a response.
            return operationResult.Status switch
            {
                StatusOperation.Success => ResponseHelper.CreateResponse(operationResult, _localizer["DashboardWasCreatedSuccessfully"]),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(),
                    StatusCodes.Status403Forbidden),
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "User", id].ToString(), StatusCodes.Status404NotFound),
                StatusOperation.Exception => BadRequest(new ErrorResponse(operationResult.Exception.Message)),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Builds an unsaved entity with a new Application holding the flat graph config. When
        /// Element is null, the defaults apply: Name null, Description empty, Icon null, IsPublic
        /// false.
        /// </summary>
        private static Dashboard CreateDashboard(CreateDashboardByAdminRequest input)
        {
            return new Dashboard
            {
                Name = input.Element?.Name,
                Description = input.Element?.Description ?? string.Empty, // Dashboards.Description is NOT NULL
                Icon = input.Element?.IconFileArray,
                IsPublic = input.Element?.IsPublic ?? false,
                Application = new Database.Entities.Application
                {
                    FlatGraphConfigs = input.ApplicationFlatGraphConfig
                }
            };
        }
        #endregion

        /// <summary>
        /// Guarded by the same SpecialAPI Create permission as dashboard creation, so an admin
        /// without Create rights gets 403 even for this read.
        /// </summary>
        public async Task<IActionResult> GetDashboardAsync([FromRoute] int id)
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create,
                    cToken: default))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }

            var operationResult = await _dashboardManagerService.GetAdminDashboardRelatedAsync(id);

            // On Success, the service result is mapped with AutoMapper to
            // AdminDashboardRelatedViewModel and returned as 200; NotFound gives 404 with
            // DashboardIsNotFound, and unlisted statuses throw.
            return operationResult.Status switch
            {
                StatusOperation.Success => Ok(_mapper.Map<AdminDashboardRelatedViewModel>(operationResult.Result)),
                StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden),
                StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared["DashboardIsNotFound"], StatusCodes.Status404NotFound),
                StatusOperation.Exception => BadRequest(new ErrorResponse(operationResult.Exception.Message)),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
