/*
 * Holds the shared logic behind the admin dataset endpoints. Each action first asks the admin
 * access service whether the caller has Create rights on the Special API page and returns 403 if
 * not. It then calls exactly one service and turns the operation's StatusOperation into an HTTP
 * result with a localized message. Creation and textual transformations fetch the current user id
 * and pass it to the access check. Preview and lookup call the check without an id. The class is
 * abstract with a protected constructor, so it is reached only through derived controllers that
 * add routes.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application.Etl;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.AdminPageViewModels;
using ZaldeTec.ViewModels.Settings.Etl;
using System.Threading;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Query;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Swagger.Attributes.ApiType;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDataSet
{
    public abstract class AdminDataSetApiControllerBase : ControllerBase
    {
        /// <summary>
        /// Dataset-specific localizer, keyed on DataSetsApiController resources; it supplies the
        /// success message and the fallback "NotFound" text, while the shared localizer covers
        /// access-denied and resource-not-found messages.
        /// </summary>
        private readonly IStringLocalizer<DataSetsApiController> _localizer;
        private readonly IStringLocalizer<SharedResource> _localizerShared;
        private readonly DataSetsService _dataSetsService;
        private readonly IAdminAccessRelationshipsService _accessService;
        private readonly IUsersService _usersService;
        private readonly IMapper _mapper;
        private readonly IEtlService _etlService;
        private readonly ApplicationManagerService _applicationManagerService;

        /// <summary>
        /// Only stores the injected services; nothing is checked for null here.
        /// </summary>
        protected AdminDataSetApiControllerBase(
            IStringLocalizer<DataSetsApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            DataSetsService dataSetsService,
            IAdminAccessRelationshipsService accessService,
            IUsersService usersService,
            IMapper mapper,
            IEtlService etlService,
            ApplicationManagerService applicationManagerService)
        {
            _localizer = localizer;
            _localizerShared = localizerShared;
            _dataSetsService = dataSetsService;
            _accessService = accessService;
            _usersService = usersService;
            _mapper = mapper;
            _etlService = etlService;
            _applicationManagerService = applicationManagerService;
        }

        /// <summary>
        /// Создать новый источник данных.
        /// </summary>
        /// <response code="200">
        /// Создание source data прошло успешно
        /// </response>
        /// <response code="400">Bad request</response>
        /// <response code="403">Forbidden</response>
        /// <response code="404">NotFound</response>
        public async Task<IActionResult> CreateDataSetAsync([FromRoute] string id, [FromBody] CreateDataSetByAdminRequest dataSetInput, CancellationToken cancellationToken)
        {
            // The user id is resolved first because both the access check and the service call
            // need it.
            string userId = await _usersService.GetCurrentUserIdAsync();
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create, userId))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
            }
            // The route id identifies the target of the creation and the caller's id is passed
            // separately, so the service sees both who acts and for whom.
            var responseResult = await _dataSetsService.CreateDataSetByAdminAsync(userId, id, dataSetInput, cancellationToken);

            switch (responseResult.Status)
            {
                case StatusOperation.Ok:
                    // The new dataset's Id is returned inside the success response, so the client
                    // learns the identifier without a second request.
                    return Ok(new SuccessResponse(_localizer["DataSetWasCreatedSuccessfully"].ToString(),
                        responseResult.Result.Id));
                case StatusOperation.BadRequest:
                    // Expects the service to set Exception whenever it reports BadRequest, since
                    // its message becomes the response text.
                    return BadRequest(new ErrorResponse(responseResult.Exception.Message));
                case StatusOperation.Forbidden:
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
                case StatusOperation.NotFound:
                    // The shared "ResourceNotFound" text is formatted with two arguments,
                    // "DataSet" and the route id; for example, id "42" yields a message naming
                    // DataSet and 42.
                    return ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "DataSet", id].ToString(), StatusCodes.Status404NotFound);
                case StatusOperation.DataIsLoading:
                    // A dataset still loading maps to 409 Conflict rather than to an error of the
                    // request itself.
                    return ResponseHelper.ErrorResponse(_localizerShared["DataIsLoading"].ToString(), StatusCodes.Status409Conflict);
                // Any status not listed above, for example one added to StatusOperation later,
                // falls back to a 404 with the dataset localizer's "NotFound" text.
                default:
                    return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()))
                        { StatusCode = StatusCodes.Status404NotFound };
            }
        }

        /// <summary>
        /// Получить трансформации указанных наборов данных в качестве текста
        /// </summary>
        public async Task<IActionResult> GetTextualDatasetsTransformationsAsync([FromBody] TextualDatasetsTransformationsRequest request, CancellationToken cancellationToken = default)
        {
            string userId = await _usersService.GetCurrentUserIdAsync();
            // Uses the same Special API Create right as creation, even though this action only
            // reads.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create, userId))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
            }

            // The ETL service receives the whole request body and no user id, so any per-user
            // filtering is left to the access check above.
            var responseResult = await _etlService.GetTextualDatasetsTransformationsAsync(request, cancellationToken);

            switch (responseResult.Status)
            {
                case StatusOperation.Ok:
                    return Ok(responseResult.Result);
                case StatusOperation.BadRequest:
                    return BadRequest(new ErrorResponse(responseResult.Exception.Message));
                case StatusOperation.Forbidden:
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
                case StatusOperation.NotFound:
                    // Formatted with the resource name only, because no single id is available
                    // here.
                    return ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "DataSet"].ToString(), StatusCodes.Status404NotFound);
                default:
                    return new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString()))
                        { StatusCode = StatusCodes.Status404NotFound };
            }
        }

        /// <summary>
        /// Получить информацию о загрузке данных
        /// </summary>
        public async Task<IActionResult> GetDataSetPreviewAsync([FromRoute] int id, CancellationToken cToken = default)
        {
            // Called without a user id, unlike the creation action.
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }
            // The preview comes from the application manager service rather than the dataset
            // service.
            IOperationResult<DataSetPreviewResponseModel> responseResult = await _applicationManagerService.GetDataSetImportPreviewAsync(id, cToken);

            switch (responseResult.Status)
            {
                case StatusOperation.Ok:
                    // Wraps the preview model in DataSetPreviewResponseDataModel, the type
                    // declared for 200 on the derived action.
                    return Ok(new DataSetPreviewResponseDataModel(responseResult.Result));
                case StatusOperation.NotFound:
                    // NotFound here returns the localized string as the body, not an ErrorResponse
                    // object as the other branches do.
                    return NotFound(_localizerShared["ResourceNotFound", "DataSet"].ToString());
                case StatusOperation.BadRequest:
                    return BadRequest(new ErrorResponse(responseResult.Exception.Message));
                case StatusOperation.Forbidden:
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
                default:
                    // Unlisted statuses become 400 carrying the framework's default
                    // NotSupportedException message.
                    return BadRequest(new ErrorResponse(new NotSupportedException().Message));
            }
        }

        /// <summary>
        /// Получить информацию об существующем источнике данных
        /// </summary>
        public async Task<IActionResult> GetDataSetAsync([FromRoute] int id)
        {
            if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
            {
                return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), StatusCodes.Status403Forbidden);
            }
            var responseResult = await _dataSetsService.GetAdminDataSetRelatedAsync(id);

            switch (responseResult.Status)
            {
                case StatusOperation.Ok:
                    // AutoMapper converts the service result into AdminDataSetRelatedViewModel; a
                    // missing map configuration would throw at this point.
                    return Ok(_mapper.Map<AdminDataSetRelatedViewModel>(responseResult.Result));
                case StatusOperation.Forbidden:
                    return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], StatusCodes.Status403Forbidden);
                case StatusOperation.NotFound:
                    // Uses the shared "DataSetIsNotFound" key, which takes no arguments.
                    return ResponseHelper.ErrorResponse(_localizerShared["DataSetIsNotFound"], StatusCodes.Status404NotFound);
                case StatusOperation.BadRequest:
                    return BadRequest(new ErrorResponse(responseResult.Exception.Message));
                default:
                    // Unlisted statuses throw instead of producing a response, so they reach
                    // whatever exception handling the pipeline has.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
