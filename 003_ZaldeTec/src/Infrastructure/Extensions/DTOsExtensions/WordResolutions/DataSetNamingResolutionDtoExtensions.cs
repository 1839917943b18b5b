/*
 * Turns a data set naming resolution into the name-suggestions response, carrying over whether the
 * name is taken and the suggested alternatives.
 */
using ZaldeTec.DTOs.WordResolutionsDTOs;
using ZaldeTec.ViewModels.DataSet.NameSuggestions;

namespace ZaldeTec.Infrastructure.Extensions.DTOsExtensions.WordResolutions;

public static class DataSetNamingResolutionDtoExtensions
{
    public static DataSetNameSuggestionsResponse MapToDataSetNameSuggestionsResponse(this DataSetNamingResolutionDto opt)
    {
        return new DataSetNameSuggestionsResponse(opt.IsTaken, opt.Suggestions);
    }
}
