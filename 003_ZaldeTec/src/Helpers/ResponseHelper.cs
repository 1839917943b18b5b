/*
 * Maps operation results and errors to JSON action results for controllers. Success produces a 200
 * carrying either the operation's result, a value computed by a callback, or a SuccessResponse
 * with a message and an optional id. Failures are routed to CreateResponse overloads that pick the
 * status code from the operation status. Those overloads use the operation's exception message, or
 * a caller-supplied message, as the error text. MakeErrorResponse formats model-binding failures
 * as a 400.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Models;

namespace ZaldeTec.Helpers;

public static class ResponseHelper
{
    /// <summary>
    /// Defaults to 400 Bad Request; the ErrorResponse carries only the message, with its other two
    /// fields null.
    /// </summary>
    public static IActionResult ErrorResponse(string message, int statusCode = (int)HttpStatusCode.BadRequest)
    {
        var error = new ErrorResponse(message, null, null);
        return new JsonResult(error)
        {
            StatusCode = statusCode,
        };
    }

    /// <summary>
    /// id defaults to 0, which is what CreateResponse(operation, message) sends since it passes
    /// none.
    /// </summary>
    public static IActionResult SuccessResponse(string message, int id = 0)
    {
        var success = new SuccessResponse(message, id);
        return new JsonResult(success)
        {
            StatusCode = (int)HttpStatusCode.OK,
        };
    }

    public static IActionResult CreateResponse(IOperationResult operation, string message)
    {
        if (operation.Status == StatusOperation.Success)
            return SuccessResponse(message);

        return CreateResponse(operation);
    }

    public static IActionResult CreateResponse<T>(IOperationResult<T> operation)
    {
        if (operation.Status == StatusOperation.Success)
            return new JsonResult(operation.Result)
            {
                StatusCode = (int)HttpStatusCode.OK,
            };

        // The cast binds the non-generic overload; passing operation uncast would resolve back to
        // this generic method.
        return CreateResponse(operation as IOperationResult);
    }

    public static IActionResult CreateResponse<T>(IOperationResult<T> operation, string message)
        where T : IEntity<int>
    {
        // Puts the Id of the result entity into the success body.
        if (operation.Status == StatusOperation.Success)
            return SuccessResponse(message, operation.Result.Id);

        return CreateResponse(operation as IOperationResult);
    }

    public static IActionResult CreateResponse<TIn, TOut>(IOperationResult<TIn> operation, Func<TOut> func)
    {
        // func runs only on success; an exception it throws becomes a 400 whose text is the
        // exception message.
        if (operation.Status == StatusOperation.Success)
            try
            {
                return new JsonResult(func())
                {
                    StatusCode = (int)HttpStatusCode.OK,
                };
            }
            catch (Exception ex)
            {
                return ErrorResponse(ex.Message);
            }

        return CreateResponse(operation as IOperationResult);
    }

    public static async Task<IActionResult> CreateResponseAsync<TIn, TOut>(IOperationResult<TIn> operation, Func<Task<TOut>> func)
    {
        // Same as the synchronous form, except that the awaited task's failure is caught the same
        // way and becomes a 400.
        if (operation.Status == StatusOperation.Success)
            try
            {
                return new JsonResult(await func())
                {
                    StatusCode = (int)HttpStatusCode.OK,
                };
            }
            catch (Exception ex)
            {
                return ErrorResponse(ex.Message);
            }

        return CreateResponse(operation as IOperationResult);
    }

    /// <summary>
    /// An empty string means no custom text, so that failure case falls back to the operation's
    /// exception message.
    /// </summary>
    public readonly record struct CustomMessagesWithStatusOperation()
    {
        public string SuccessMessage { get; init; } = string.Empty;
        public string AccessDeniedMessage { get; init; } = string.Empty;
        public string NotFoundMessage { get; init; } = string.Empty;
        public string AbortedMessage { get; init; } = string.Empty;
        public string ExceptionMessage { get; init; } = string.Empty;
    }

    public static IActionResult CreateResponse<TIn, TOut>(IOperationResult<TIn> operation, Func<TOut> func, CustomMessagesWithStatusOperation messages)
    {
        if (operation.Status == StatusOperation.Success)
            try
            {
                return new JsonResult(func())
                {
                    StatusCode = (int)HttpStatusCode.OK,
                };
            }
            catch (Exception ex)
            {
                return ErrorResponse(ex.Message);
            }

        // A non-success status goes through the switch that honours these custom messages.
        return CreateResponse(operation, messages);
    }

    public static IActionResult CreateResponse(IOperationResult operation)
    {
        // NotFound gives 404, ResourceAccessDenied gives 403 and every other status gives 400; the
        // text is the exception message, or null when the operation has no exception.
        switch (operation.Status)
        {
            case StatusOperation.NotFound:
                return ErrorResponse(operation.Exception?.Message, (int)HttpStatusCode.NotFound);
            case StatusOperation.ResourceAccessDenied:
                return ErrorResponse(operation.Exception?.Message, (int)HttpStatusCode.Forbidden);
            default:
                return ErrorResponse(operation.Exception?.Message);
        }
    }

    public static IActionResult CreateResponse(IOperationResult operation, CustomMessagesWithStatusOperation messages)
    {
        // Example: NotFound with an empty NotFoundMessage returns the exception message with 404,
        // and with NotFoundMessage set it returns that text. Aborted maps to 403 and Exception to
        // 400; other statuses get 400 with the exception message.
        switch (operation.Status)
        {
            case StatusOperation.NotFound:
                return ErrorResponse(messages.NotFoundMessage == string.Empty ? operation.Exception?.Message : messages.NotFoundMessage, (int)HttpStatusCode.NotFound);
            case StatusOperation.ResourceAccessDenied:
                return ErrorResponse(messages.AccessDeniedMessage == string.Empty ? operation.Exception?.Message : messages.AccessDeniedMessage, (int)HttpStatusCode.Forbidden);
            case StatusOperation.Exception:
                return ErrorResponse(messages.ExceptionMessage == string.Empty ? operation.Exception?.Message : messages.ExceptionMessage, (int)HttpStatusCode.BadRequest);
            case StatusOperation.Aborted:
                return ErrorResponse(messages.AbortedMessage == string.Empty ? operation.Exception?.Message : messages.AbortedMessage, (int)HttpStatusCode.Forbidden);
            default:
                return ErrorResponse(operation.Exception?.Message);
        }
    }

    public static IActionResult MakeErrorResponse(ActionContext context)
    {
        var error = new ErrorResponse("The input was not valid", null, null);

        // Every entry with errors overwrites error, so the response holds the first error of the
        // last such entry in ModelState order; with no errors the generic text stays.
        foreach (var state in context.ModelState)
            if (state.Value.Errors.Count > 0)
            {
                error = new ErrorResponse(GetErrorMessage(state.Value.Errors[0]), null, null);
            }

        return new BadRequestObjectResult(error)
        {
            ContentTypes = { "application/problem+json" },
        };
    }

    private static string GetErrorMessage(Microsoft.AspNetCore.Mvc.ModelBinding.ModelError error)
    {
        // An empty message, as for an error recorded from an exception, falls back to the generic
        // text.
        if (!string.IsNullOrEmpty(error.ErrorMessage))
            return error.ErrorMessage;
        return "The input was not valid";
    }
}
