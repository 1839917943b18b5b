using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Responses;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostTextualDataSets;
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDataSet;

/// <summary>
/// External Admin data sets API controller.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
[CheckBlockedTokens]
[Route("api/external/v0/admin")]
[Produces("application/json")]
[Consumes("application/json", "multipart/form-data")]
[Tags("Admin DataSet API")]
[ApiController]
public class ExternalAdminDataSetApiController(
    IStringLocalizer<DataSetsApiController> localizer,
    IStringLocalizer<SharedResource> localizerShared,
    DataSetsService dataSetsService,
    IAdminAccessRelationshipsService accessService,
    IUsersService usersService,
    IMapper mapper,
    IEtlService etlService,
    ApplicationManagerService applicationManagerService) : AdminDataSetApiControllerBase(localizer, localizerShared, dataSetsService, accessService, usersService, mapper, etlService, applicationManagerService)
{
    /// <summary>
    /// Creates a new data set for a specific user (only for administrators).
    /// Please, consider the username of the user as the Id of the data set.
    /// UploadedFile can be uploaded as Base64 string (JSON) or as Formdata (for big files).
    /// </summary>
    /// <remarks>
    /// Please note that administrators canno't upload sensitive data sets (with PII).
    /// Please use "Sensitive data guid" parameter to refer to an existing sensitive data set that
    /// has been uploaded by the user (or someone) before and use it instead of uploading the file.
    /// In this case the original file (and its transfomartions) will be used for data set creation.
    /// </remarks>
    /// <param name="id">Data set identifier (not the file). 
    /// For administrators' datasets provide here the username. 
    /// The data set will be created for a specific user.</param>
    /// <param name="dataSetInput">Input data - <see cref="ExternalAdminDataSetCreateRequest"/>.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <response code="200">Returns empty results.</response>
    /// <response code="400">One of the request parameters is not valid.</response>
    /// <response code="403">User doesn't have enough access rights to perform this operation.</response>
    /// <response code="404">Data set with the given type, ID and/or query string parameters is not found.</response>
    [HttpPost("users/{id}/dataset")]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [ProducesResponseType(typeof(ExternalAdminDataSetCreateResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    [CommunityAccess]
    public async Task<IActionResult> CreateDataSetAsync(
        [FromRoute] string id,
        [FromBody] ExternalAdminDataSetCreateRequest dataSetInput,
        CancellationToken cancellationToken)
    {
        // The argument is mapped to the internal admin request type first, so overload resolution
        // picks the inherited CreateDataSetAsync rather than this action. Passing the external
        // request unmapped would call this same method again.
        var response = await CreateDataSetAsync(id, ExternalAdminDataSetCreateRequestMapper.ToCreateDataSetByAdminRequest(dataSetInput), cancellationToken);

        // Only a 200 result that carries a SuccessResponse is rewritten into the external format.
        // Any other outcome, including the 400, 403 and 404 errors, passes through unchanged.
        if (response is OkObjectResult okResult && okResult.Value is SuccessResponse internalResponse)
        {
            // The internal success payload is reshaped into ExternalAdminDataSetCreateResponse,
            // which is the type declared for 200 in the Swagger metadata.
            return Ok(internalResponse.ToExternalSuccessResponse<ExternalAdminDataSetCreateResponse>());
        }

        // Non-success results are returned exactly as the base controller produced them.
        return response;
    }

    /// <summary>
    /// Returns the list of data sets that potentially need separators transformation.
    /// </summary>
    /// <param name="request">Input data - <see cref="ExternalAdminTextualDataSetsRequest"/>.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <response code="200">Returns the list of data sets.</response>
    /// <response code="400">One of the request parameters is not valid.</response>
    /// <response code="403">User doesn't have enough access rights to perform this operation.</response>
    /// <response code="404">Data set with the given type, ID and/or query string parameters is not found.</response>
    [HttpPost("datasets")]
    [ApiExplorerSettings(GroupName = "Special API")]
    [ApiTypeDescription(ApiAccessType.Public)]
    [ProducesResponseType(typeof(ExternalAdminTextualDataSetsResponse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 400)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    [ProducesResponseType(typeof(ErrorResponse), 404)]
    public async Task<IActionResult> GetTextualDatasetsTransformationsAsync(
        [FromBody] ExternalAdminTextualDataSetsRequest request, CancellationToken cancellationToken = default)
    {
        // The external request is mapped to the internal transformations request before calling
        // the shared base implementation. The explicit base call makes that target unmistakable.
        var response = await base.GetTextualDatasetsTransformationsAsync(ExternalAdminTextualDataSetsMapper.ToTextualDatasetsTransformationsRequest(request), cancellationToken);

        // The match is on the exact generic PagedList element type. If the base ever returns a
        // different element type, this test fails silently and the internal page is returned
        // unconverted.
        if (response is OkObjectResult okResult && okResult.Value is PagedList<ZaldeTec.ViewModels.DataSet.TextualDataSetTransformationsViewModel> internalResponse)
        {
            // Converts the internal paged list into ExternalAdminTextualDataSetsResponse, keeping
            // the external contract separate from the internal view models.
            return Ok(ExternalAdminTextualDataSetsMapper.ToExternalAdminTextualDataSetsResponse(internalResponse));
        }

        // Error results and any unmatched success shapes are passed through untouched.
        return response;
    }
}
