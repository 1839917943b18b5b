/*
 * Exposes four admin dataset endpoints under api/v0/admin: creating a dataset for a user,
 * previewing a dataset import, fetching the textual transformations of datasets, and reading one
 * dataset. All of them sit behind bearer authentication and the blocked-token check. Each action
 * hides the same-named base method with `new` and hands its arguments straight to it. Routes,
 * documented response types and Swagger grouping therefore live here, while the access check and
 * the mapping from operation status to HTTP result live in the base class.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application.Etl;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDataSet
{
    /// <summary>
    /// Administrator API: controller for operations with datasets
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    [CheckBlockedTokens]
    [Route("api/v0/admin")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [Tags("Admin DataSet API")]
    [ApiController]
    public sealed class AdminDataSetApiController : AdminDataSetApiControllerBase
    {
        /// <summary>
        /// Forwards all eight dependencies to the base constructor in the same order; the base
        /// keeps them and no work happens here.
        /// </summary>
        public AdminDataSetApiController(
            IStringLocalizer<DataSetsApiController> localizer,
            IStringLocalizer<SharedResource> localizerShared,
            DataSetsService dataSetsService,
            IAdminAccessRelationshipsService accessService,
            IUsersService usersService,
            IMapper mapper,
            IEtlService etlService, 
            ApplicationManagerService applicationManagerService) 
            : base(localizer, localizerShared, dataSetsService, accessService, usersService, mapper, etlService, applicationManagerService)
        {

        }

        /// <summary>
        /// The string id from the route goes to the base as the target of the new dataset,
        /// alongside the caller's own user id. Besides the codes declared here, the base returns
        /// 409 when the service reports that data is still loading.
        /// </summary>
        [HttpPost("users/{id}/dataset")]
        [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        [CommunityAccess]
        public new Task<IActionResult> CreateDataSetAsync([FromRoute] string id, [FromBody] CreateDataSetByAdminRequest dataSetInput, CancellationToken cancellationToken)
        {
            // The base task is returned without awaiting it. Exceptions raised inside the async
            // base method stay captured in that task, so callers see the same behaviour as an
            // awaited call.
            return base.CreateDataSetAsync(id, dataSetInput, cancellationToken);
        }

        /// <summary>
        /// The id is bound as an int. With [ApiController], a non-numeric route value fails model
        /// binding and produces an automatic 400 before this method runs.
        /// </summary>
        [HttpGet("dataset/{id}/preview")]
        [ProducesResponseType(typeof(DataSetPreviewResponseDataModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new Task<IActionResult> GetDataSetPreviewAsync([FromRoute] int id, CancellationToken cToken = default)
        {
            return base.GetDataSetPreviewAsync(id, cToken);
        }

        /// <summary>
        /// POST is used for a read, so the selection of datasets can travel in the JSON body; the
        /// result is documented as a paged list of textual transformation view models.
        /// </summary>
        [HttpPost("datasets")]
        [ProducesResponseType(typeof(PagedList<TextualDataSetTransformationsViewModel>), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        public new Task<IActionResult> GetTextualDatasetsTransformationsAsync([FromBody] TextualDatasetsTransformationsRequest request, CancellationToken cancellationToken = default)
        {
            return base.GetTextualDatasetsTransformationsAsync(request, cancellationToken);
        }

        /// <summary>
        /// No cancellation token is taken here, so the base lookup receives none.
        /// </summary>
        [HttpGet("dataset/{id}")]
        [ProducesResponseType(typeof(AdminDataSetRelatedViewModel), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new Task<IActionResult> GetDataSetAsync([FromRoute] int id)
        {
            // Delegates to the base, which checks access, loads the dataset and maps it to
            // AdminDataSetRelatedViewModel.
            return base.GetDataSetAsync(id);
        }
    }
}
