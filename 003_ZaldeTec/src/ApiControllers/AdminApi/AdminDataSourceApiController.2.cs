/*
 * Serves an admin read of a single data source by id over a bearer-authenticated JSON API. The
 * action first asks the admin access service whether the caller holds Create rights on the
 * SpecialAPI admin page. Only then does it load the related data source through the data source
 * service. It turns the outcome status into an HTTP response: the DTO mapped to a view model on
 * success, localized 403 or 404 errors, or a 400 carrying the exception message.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.Infrastructure.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Resources;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Operations;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSource.AdminPageViewModels;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;

namespace ZaldeTec.ApiControllers.AdminApi
{
    /// <summary>
    /// Every action requires a bearer token and must pass the blocked-token check before it runs;
    /// routes are rooted at api/v0 and bodies are JSON only.
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0")]
    [Consumes("application/json")]
    [Produces("application/json")]
    [Tags("Admin DataSource API")]
    [ApiController]
    public class AdminDataSourceApiController : ControllerBase
    {
        private readonly IMapper _mapper;
        private readonly IDataSourceService _dataSourceService;

        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly IAdminAccessRelationshipsService _accessService;

        public AdminDataSourceApiController(
            IMapper mapper, IDataSourceService dataSourceService, IStringLocalizer<SharedResource> localizerShared,
            IAdminAccessRelationshipsService accessService)
        {
            _mapper = mapper;
            _localizerShared = localizerShared;
            _dataSourceService = dataSourceService;
            _accessService = accessService;
        }

        [HttpGet("admin/datasource/{id}")]
        [ProducesResponseType(typeof(AdminDataSourceRelatedViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public async Task<IActionResult> GetDataSourceAsync([FromRoute] int id)
        {
            // The page-level right is checked before any data is loaded, so a denied caller gets a
            // 403 without the data source service ever being called.
            bool isAccess = await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create);
            if (!isAccess)
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
            }

            // The service can itself report Forbidden, separately from the page check above, so a
            // 403 can come from either place with the same AccessDenied message.
            IOperationResult<AdminDataSourceRelatedDto> result = await _dataSourceService.GetAdminDataSourceRelatedAsync(id);

            // Any status outside the four handled ones throws ArgumentOutOfRangeException instead
            // of producing a response.
            switch (result.Status)
            {
                case StatusOperation.Success:
                    return Ok(_mapper.Map<AdminDataSourceRelatedViewModel>(result.Result));
                case StatusOperation.Forbidden:
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
                case StatusOperation.NotFound:
                    return ResponseHelper.ErrorResponse(_localizerShared["DataSourceIsNotFound"].ToString(), StatusCodes.Status404NotFound);
                case StatusOperation.Error:
                    return BadRequest(new ErrorResponse(result.Exception.Message));
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
