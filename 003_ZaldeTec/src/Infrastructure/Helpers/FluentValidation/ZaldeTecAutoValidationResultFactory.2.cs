/*
 * Turns a failed automatic request validation into a 400 response with one ErrorResponse body and
 * the problem+json content type.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ZaldeTec.Core.Responses;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Results;

namespace ZaldeTec.Infrastructure.Helpers.FluentValidation
{
    public sealed class ZaldeTecAutoValidationResultFactory : IFluentValidationAutoValidationResultFactory
    {
        public IActionResult CreateActionResult(ActionExecutingContext context, ValidationProblemDetails? validationProblemDetails)
        {
            ErrorResponse errorResponse = new ErrorResponse("The input was not valid");
            if (validationProblemDetails is not null)
            {
                // Each field that has at least one message overwrites the earlier choice, so the
                // body carries the first message of the last such field; with none, the generic
                // text stays.
                foreach (var value in validationProblemDetails.Errors)
                {
                    if (value.Value.Any())
                    {
                        errorResponse = new ErrorResponse(value.Value[0]);
                    }
                }
            }
            return new BadRequestObjectResult(errorResponse)
            {
                ContentTypes = { "application/problem+json" }
            };
        }
    }
}
