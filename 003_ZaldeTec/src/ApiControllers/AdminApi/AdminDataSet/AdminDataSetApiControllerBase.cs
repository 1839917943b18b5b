using System;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.AdminPageViewModels;

namespace ZaldeTec.ApiControllers.AdminApi.AdminDataSet;

/// <summary>
/// Abstract, so ASP.NET Core does not register it as a controller. Its endpoints are reached only
/// through the derived controller, which re-declares each method with new to attach routes. It
/// holds the permission checks and the mapping of service statuses to HTTP responses.
/// </summary>
public abstract class AdminDataSetApiControllerBase : ControllerBase
{
    /// <summary>
    /// Typed to DataSetsApiController, so dataset message keys resolve from that controller's
    /// resources.
    /// </summary>
    private readonly IStringLocalizer<DataSetsApiController> _localizer;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly DataSetsService _dataSetsService;
    private readonly IAdminAccessRelationshipsService _accessService;
    private readonly IUsersService _usersService;
    private readonly IMapper _mapper;
    private readonly IEtlService _etlService;
    private readonly ApplicationManagerService _applicationManagerService;
    
    protected AdminDataSetApiControllerBase(IStringLocalizer<DataSetsApiController> localizer, IStringLocalizer<SharedResource> localizerShared, 
        DataSetsService dataSetsService, IAdminAccessRelationshipsService accessService, IUsersService usersService, IMapper mapper, 
        IEtlService etlService, ApplicationManagerService applicationManagerService)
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
    /// Allow administrators to create personal datasets with formulas and options
    /// </summary>
    protected async Task<IActionResult> CreateDataSetAsync([FromRoute]string id, [FromBody] CreateDataSetByAdminRequest dataSetInput, 
        CancellationToken cancellationToken)
    {
        // This is the caller's id, not the route id. It is used both for the permission check and
        // as the acting user passed to the service, while the route id names the user the dataset
        // belongs to.
        var userId = await _usersService.GetCurrentUserIdAsync();
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create, userId))
        {
            // No status code is passed here, unlike the 403 used for AccessError below, so the
            // status comes from ResponseHelper's default.
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"]);
        }

        // result.Result is read only in the Successfully branch, so other statuses may come back
        // without a result.
        var result = await _dataSetsService.CreateDataSetByAdminAsync(userId, id, dataSetInput, cancellationToken);
        
        // Only this method maps DataIsLoading, and it maps it to 409. The not-found text receives
        // the route id. An unlisted status becomes 404.
        return result.Status switch
        {
            Core.Operations.StatusOperation.Success => Ok(
                new SuccessResponse(_localizer["DataSetWasCreatedSuccessfully"].ToString(), result.Result.Id)),
            Core.Operations.StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(
                _localizerShared["AccessDenied"].ToString(), 403),
            Core.Operations.StatusOperation.NotFound => 
                ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "DataSet", id].ToString(), 404),
            Core.Operations.StatusOperation.Conflict=>
                ResponseHelper.ErrorResponse(_localizerShared["DataIsLoading"].ToString(), 409),
            Core.Operations.StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message)),
            _ => new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString())) { StatusCode = 404 }
        };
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
    protected async Task<IActionResult> GetTextualDatasetsTransformationsAsync([FromBody] TextualDatasetsTransformationsRequest request, 
        CancellationToken cancellationToken = default)
    {
        var userId = await _usersService.GetCurrentUserIdAsync();
        // Computing transformations requires Write on the DataSets page, not a read grant, and it
        // is checked against the caller's id.
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create, userId))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"]);
        }

        // The request goes to the ETL service unchanged, and paging, flags and limits are applied
        // there.
        var result = await _etlService.GetTextualDatasetsTransformationsAsync(request, cancellationToken);
        
        // A successful result is returned as the service produced it, without AutoMapper, unlike
        // GetDataSetAsync.
        return result.Status switch
        {
            Core.Operations.StatusOperation.Success => Ok(result.Result),
            Core.Operations.StatusOperation.AccessDenied => 
                ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403),
            Core.Operations.StatusOperation.NotFound => 
                ResponseHelper.ErrorResponse(_localizerShared["ResourceNotFound", "DataSet"].ToString(), 404),
            Core.Operations.StatusOperation.Exception => BadRequest(new ErrorResponse(result.Exception.Message)),
            _ => new JsonResult(new ErrorResponse(_localizer["NotFound"].ToString())) { StatusCode = 404 }
        };
    }
    
    /// <summary>
    /// Get the textual dataset preview for textual dataset administration
    /// </summary> 
    /// <param name="id">DataSet Identifier</param> 
    /// <param name="cToken">cancellationToken</param> 
    public async Task<IActionResult> GetDataSetPreviewAsync([FromRoute]int id, CancellationToken cToken = default)
    {
        // Uses the overload without an explicit user id, unlike the create and transformation
        // actions.
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
        }

        var oResult = await _applicationManagerService.GetDataSetPreviewAsync(id, cToken);

        // NotFound here returns the localized text as a plain string body, not an ErrorResponse.
        // An unlisted status becomes 400 with the NotSupportedException message.
        return oResult.Status switch
        {
            Core.Operations.StatusOperation.Success => Ok(new DataSetPreviewResponseDataModel(oResult.Result)),
            Core.Operations.StatusOperation.NotFound => NotFound(_localizerShared["ResourceNotFound", "DataSet"].ToString()),
            Core.Operations.StatusOperation.Exception => BadRequest(new ErrorResponse(oResult.Exception.Message)),
            Core.Operations.StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], 403),
            _ => BadRequest(new ErrorResponse(new NotSupportedException().Message))
        };
    }

    /// <summary>
    /// Get information about the full management model of a dataset by identifier.
    /// </summary>
    /// <param name="id"></param>
    public async Task<IActionResult> GetDataSetAsync([FromRoute]int id)
    {
        if (!await _accessService.IsMethodAccessible(AdminPageType.SpecialAPI, AllowOperationType.Create))
        {
            return ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"].ToString(), 403);
        }

        var oResult = await _dataSetsService.GetAdminDataSetRelatedAsync(id);
        // An unlisted status throws ArgumentOutOfRangeException rather than returning a response,
        // so a new status from GetAdminDataSetRelatedAsync needs its own branch here.
        return oResult.Status switch
        {
            Core.Operations.StatusOperation.Success => Ok(_mapper.Map<AdminDataSetRelatedViewModel>(oResult.Result)),
            Core.Operations.StatusOperation.AccessDenied => ResponseHelper.ErrorResponse(_localizerShared["AccessDenied"], 403),
            Core.Operations.StatusOperation.NotFound => ResponseHelper.ErrorResponse(_localizerShared["DataSetIsNotFound"], 404),
            Core.Operations.StatusOperation.Exception => BadRequest(new ErrorResponse(oResult.Exception.Message)),
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
