/*
 * Evaluates a candidate data set name through the data sets service and turns the resulting
 * operation into an HTTP response whose payload is the mapped name suggestions.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Infrastructure.Helpers;
using System.Threading;
using ZaldeTec.ViewModels.DataSet.NameSuggestions;
using ZaldeTec.DTOs.WordResolutionsDTOs;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Infrastructure.Extensions.DTOsExtensions.WordResolutions;

namespace ZaldeTec.ApiControllers.DataSets;

public sealed partial class DataSetsApiController : DataSetsApiControllerBase
{
    public async Task<IActionResult> GetNameSuggestionsAsync(DataSetNameCandidateRequest nameSuggestionsRequest, CancellationToken cToken)
    {
        var resultOperation = await DataSetsService.EvaluateNameAsync(nameSuggestionsRequest.Name, cToken);

        // The mapping is passed as a delegate, so it runs only if CreateResponse invokes it, and
        // the null-forgiving operator assumes Value is set whenever it does.
        var response = ResponseHelper.CreateResponse(resultOperation, () => 
            resultOperation.Value!.MapToDataSetNameSuggestionsResponse()
        );

        return response;
    }
}
