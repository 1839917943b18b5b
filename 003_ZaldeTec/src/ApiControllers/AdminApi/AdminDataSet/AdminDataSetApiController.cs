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
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Swagger.Attributes;
using ZaldeTec.Swagger.Attributes.ApiType;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDataSet
{
    /// <summary>
    /// Admin DataSet API controller not inheriting from DataSetsApiController due to CheckAuthorization csrf-token!
    /// </summary>
    [Route("api/v0/admin")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer")]
    [Tags("Admin DataSet API")]
    [Consumes("application/json", "multipart/form-data")]
    [Produces("application/json")]
    [CheckBlockedTokens]
    public sealed class AdminDataSetApiController : AdminDataSetApiControllerBase
    {
        /// <summary>
        /// DataSets API Controller constructor
        /// </summary>
        /// <param name="localizer"></param>
        /// <param name="localizerShared"></param>
        /// <param name="dataSetsService"></param>
        /// <param name="accessService"></param>
        /// <param name="usersService"></param>
        /// <param name="mapper"></param>
        /// <param name="etlService"></param>
        /// <param name="applicationManagerService"></param>
        public AdminDataSetApiController(IStringLocalizer<DataSetsApiController> localizer, IStringLocalizer<SharedResource> localizerShared, 
            DataSetsService dataSetsService, IAdminAccessRelationshipsService accessService, IUsersService usersService, IMapper mapper, 
            IEtlService etlService, ApplicationManagerService applicationManagerService) 
            : base(localizer, localizerShared, dataSetsService, accessService, usersService, mapper, etlService, applicationManagerService)
        {
        }


        /// <summary>
        /// Allow administrators to create personal datasets with formulas and options
        /// </summary>
        /// <returns></returns>
        /// <response code="200">
        /// The DataSet was configured successfully
        /// </response>
        /// <response code="400">
        /// An error response with general server error or possible error code: 5010. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="403">
        /// An error response with access forbidden or possible error code: 100. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="404">
        /// An error response with resource not found or possible error code: 108. See <see cref="ErrorResponse"/> for details.
        /// </response>
        [HttpPost("users/{id}/dataset")]
        [ProducesResponseType(typeof(SuccessResponse), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        [ApiSupportedUntil("1.34")]
        [CommunityAccess]
        public new Task<IActionResult> CreateDataSetAsync([FromRoute]string id, [FromBody] CreateDataSetByAdminRequest dataSetInput,
            CancellationToken cancellationToken)
        {
            // Hides the protected base method with new so it can carry the route and response
            // attributes as a public action. The route id is a string and names the user the
            // dataset is created for. The permission check and the acting user both come from the
            // caller inside the base method. The cancellation token has no default here, unlike
            // the other actions, but model binding still supplies it from the request.
            return base.CreateDataSetAsync(id, dataSetInput, cancellationToken);
        }

        /// <summary>
        /// Get the textual dataset preview for textual dataset administration
        /// </summary> 
        /// <param name="id">DataSet Identifier</param>
        /// <param name="cToken">cancellationToken</param>
        [HttpGet("dataset/{id}/preview")]
        [ProducesResponseType(typeof(DataSetPreviewResponseDataModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [CommunityAccess]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new Task<IActionResult> GetDataSetPreviewAsync([FromRoute]int id, CancellationToken cToken = default)
        {
            // The base method is already public, and this new declaration adds the GET route and
            // attributes for it. The id is an int, so a route segment that is not an integer fails
            // model binding. Under ApiController that gets an automatic 400 before any permission
            // check runs.
            return base.GetDataSetPreviewAsync(id, cToken);
        }


        /// <summary>
        /// Get textual datasets transformations for administration without text preview in datasets.
        /// Supports the form of text columns consisting of NLP columns merged to each other by different rules.
        /// (Works for other column types as usual. You can combine the specified parameters in flexible ways)
        /// </summary>
        ///<param name="request">Textual datasets transformations request.
        /// Request parameters meanings:
        ///    - datasetsOnPage: count datasets to get on cept of paged list
        ///    - page: pagination for dataset elements out of all selected
        ///    - parseFormulas: it will parse all textual dataset formulas to textual dataset transformations tables *.tsv and *.arff
        ///    - takeTopMostTerms: textual dataset transformation will be applied to this datasets transformations output
        ///    - parseDataSetsNotMatchingFormula: it will parse all datasets not containing textual dataset formulas also
        ///    - takeAllResultsWithoutPagination: it will take all result up to the 300K
        ///    - ignoreTextType: this flag is responsible for cancel selection of datasets containing only text to prevent heavy time out return requests*
        ///    - docOneDocumentOneTermName: output "one document one term name"
        ///    - docOneDocumentOneTermNameWithNgrams: output "one document one term name with ngrams"
        ///    - wordOneSentenceWithPos: output "word one sentence with pos"
        ///    - bagOfWords: output "bag of words"
        ///    - bagOfWords2: output "bag of words2"
        ///    - lda: calculate "lda"
        /// The all our NLP types might be merged to each other. And the matrix result will merged to the output too.
        /// Example 1: DocOneDocumentOneTermName = null, DocOneDocumentOneTermNameWithNgrams=true, WordOneSentenceWithPos = true, BagOfWords = true, BagOfWords2 = true, Lda = true,
        /// then the result will be the merged BagOfWords2 with Lda (Including Lda topics).   
        /// Example 2: DocOneDocumentOneTermName = null, DocOneDocumentOneTermNameWithNgrams = null, WordOneSentenceWithPos = true, BagOfWords = true, BagOfWords2 = true, Lda = true,
        /// then the result will be the merged WordOneSentenceWithPos with BagOfWords2 with Lda (Including Lda topics).
        /// Matrices Legend of transformations:    
        /// <para><strong>DocOneDoc</strong> means "One document one term name";</para>
        /// <para><strong>WordOneSent</strong> means "Word one sentence with POS";</para>
        /// <para><strong>BoW</strong> means "Bag of words";</para>
        /// <para><strong>BoW2</strong> means "Bag of words 2";</para>
        /// <para><strong>Ngrams</strong> parameter means results with ngrams;</para>
        /// <para><strong>LDA</strong> means Lda-matrix calculated from other textual matrix;</para>
        /// <para> Textual dataset always has merged transformations set as the one result matrix during transformation computing!</para>
        /// +++Explanation of merging matrix algorithm:
        /// The next base transformations set exists: 
        ///    DocOneDoc
        ///    WordOneSent
        ///    BoW
        ///    BoW2
        ///    Lda
        /// All results of these transformations matrices will always result in one matrix that will merge the following pairs of these matrices:
        /// <para> Choose one of your transformations from DocOneDoc or DocOneDocNgrams.</para>
        /// <para> Choose one of your transformations from WordOneSent or WordOneSentNgrams.</para>
        /// <para> Choose one of your transformations from BoW or BoW2 or Lda if exists.</para>
        /// Remember the final merged matrix will contain all of your terms merged set separately by the documents.
        /// _______________________________________________________________________________________________</para>
        /// ~~~***Effectivity <p> All of DocOneDoc, WordOneSent, BoW, BoW2, Ngrams flags values does not matter in case of heavy computing.</p>
        ///     It is MOST EFFECTIVE when you are specifies only Lda flag.</para> 
        /// </param>
        /// <param name="cancellationToken">cancellationToken</param>
        /// <response code="200">
        /// The Dataset(s) transformations were calculated and returned successfully
        /// </response>        
        /// <response code="400">
        /// An error response with bad request or possible error code: 5000, 100117. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="403">
        /// An error response with access forbidden or possible error code: 100. See <see cref="ErrorResponse"/> for details.
        /// </response>
        [HttpPost("datasets")]
        [ProducesResponseType(typeof(PagedList<TextualDataSetTransformationsViewModel>), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiExplorerSettings(GroupName = "Special API")]
        [ApiTypeDescription(ApiAccessType.Public)]
        [ApiSupportedUntil("1.34")]
        public new Task<IActionResult> GetTextualDatasetsTransformationsAsync([FromBody] TextualDatasetsTransformationsRequest request, CancellationToken cancellationToken = default)
        {
            // POST is used because the transformation options travel in the JSON body. Unlike the
            // other dataset actions, this one has no CommunityAccess attribute. Which datasets are
            // taken, how many go on a page and which matrices are merged is decided by the request
            // flags described above. This method passes them on unchanged.
            return base.GetTextualDatasetsTransformationsAsync(request, cancellationToken);
        }


        ///<summary>
        ///    Get information about the full management model of a dataset by identifier.
        ///</summary>
        ///<param name="id"></param>
        ///
        /// <response code="200">
        /// Returns dataset with information about the management model
        /// </response>
        /// <response code="400">
        /// An error response with bad request or possible error code: 5000, 100117. See <see cref="ErrorResponse"/> for details.
        /// </response>
        /// <response code="403">
        /// An error response with access forbidden or possible error code: 100. See <see cref="ErrorResponse"/> for details.
        /// </response>
        [HttpGet("dataset/{id}")]
        [ProducesResponseType(typeof(AdminDataSetRelatedViewModel), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 403)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        [ApiTypeDescription(ApiAccessType.Private)]
        public new Task<IActionResult> GetDataSetAsync([FromRoute]int id)
        {
            // No cancellation token is taken or passed, so the service call runs to completion
            // even if the client disconnects. A status the base switch does not list throws
            // instead of producing a response.
            return base.GetDataSetAsync(id);
        }
    }
}
