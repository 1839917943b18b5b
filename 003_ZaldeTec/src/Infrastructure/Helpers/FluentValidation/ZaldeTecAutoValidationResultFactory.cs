/*
 * Turns failed automatic model validation into a 400 result whose body is one ErrorResponse
 * carrying a single error message instead of the full problem details.
 */
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ZaldeTec.Core.Responses;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Results;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation;

public sealed class ZaldeTecAutoValidationResultFactory : IFluentValidationAutoValidationResultFactory
{
    public IActionResult CreateActionResult(ActionExecutingContext context,
        ValidationProblemDetails validationProblemDetails)
    {
        // Kept as the message when the details are null or no field has any message.
        var errorResponse = new ErrorResponse("The input was not valid", null, null, null);
        
        if (validationProblemDetails != null)
        {
            // Each field with messages overwrites the response, so the first message of the last
            // such field wins: with Name:[a] then Age:[b,c], the body says "b".
            foreach (var error in validationProblemDetails.Errors)
            {
                if (error.Value.Any())
                {
                    errorResponse = new ErrorResponse(error.Value[0], null, null, null);
                }
            }
        }

        var objectResult = new BadRequestObjectResult(errorResponse);
        objectResult.ContentTypes.Add("application/problem+json");

        return objectResult;
    }
}
