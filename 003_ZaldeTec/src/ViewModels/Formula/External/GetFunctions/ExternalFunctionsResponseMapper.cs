/*
 * Turns a data-body response holding function view models into these JSON records, copying the
 * five fields one to one without changing any value.
 */
using System.Collections.Generic;
using ZaldeTec.SerializationTypes.Responses.Common;

namespace ZaldeTec.ViewModels.Formula.External.GetFunctions;

internal static class ExternalFunctionsResponseMapper
{
    internal static ExternalFunctionsResponse ToExternalFunctionsResponse(
        this DataBodyResponse<List<FunctionViewModel>> response)
    {
        // ConvertAll returns a new list with the same length and order; a null Data throws here.
        return new ExternalFunctionsResponse(
            response.Data.ConvertAll(function => ToExternalFunctionResponse(function)));
    }
    
    /// <summary>
    /// Also callable alone as an extension on a single view model.
    /// </summary>
    internal static ExternalFunctionResponse ToExternalFunctionResponse(this FunctionViewModel function)
        => new()
        {
            Id = function.Id,
            Function = function.Function,
            Descriptions = function.Descriptions,
            Syntax = function.Syntax,
            WithBrackets = function.WithBrackets
        };
}
