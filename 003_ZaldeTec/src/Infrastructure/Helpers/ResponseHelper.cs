/*
 * Turns operation results and errors into the HTTP results that controllers return, and builds
 * localized access-denied and log texts. Most paths end in ErrorResponse or SuccessResponse, which
 * wrap a body in a JsonResult with an explicit status code. The CreateResponse overloads check the
 * operation's StatusOperation first and pass every non-success case to CreateNotSuccessResponse,
 * which picks 404, 403 or 400. Some overloads take a payload factory that runs only after success,
 * and any exception it throws becomes a 400. Every member is static and no state is shared.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Helpers for workaround with responses for DT
/// </summary>
public static class ResponseHelper
{
    /// <summary>
    /// Customizable messages for <see cref="StatusOperation"/>
    /// </summary>
    public readonly record struct CustomMessagesWithStatusOperation()
    {
        /// <summary>
        /// Message for <see cref="StatusOperation.Success"/>
        /// </summary>
        public string SuccessMessage { get; init; } = string.Empty;

        /// <summary>
        /// Message for <see cref="StatusOperation.AccessDenied"/>
        /// </summary>
        public string AccessDeniedMessage { get; init; } = string.Empty;

        /// <summary>
        /// Message for <see cref="StatusOperation.NotFound"/>
        /// </summary>
        public string NotFoundMessage { get; init; } = string.Empty;

        /// <summary>
        /// Message for <see cref="StatusOperation.Aborted"/>
        /// </summary>
        public string AbortedMessage { get; init; } = string.Empty;

        /// <summary>
        /// Message for <see cref="StatusOperation.Exception"/>
        /// </summary>
        public string ExceptionMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Receives the message exception of the transaction
    /// </summary>
    /// <param name="message">Message exception</param>
    /// <param name="statusCode">Error codes according to http specification</param>
    /// <param name="additionalInfo">Information additional</param>
    public static IActionResult ErrorResponse(
        string? message,
        int statusCode = StatusCodes.Status400BadRequest,
        string? additionalInfo = null)
    {
        // The message may be null; the body carries it with additionalInfo, and the status is 400
        // unless the caller passes another code such as 404 or 403.
        return new JsonResult(new ErrorResponse(message, additionalInfo: additionalInfo))
        {
            StatusCode = statusCode
        };
    }

    /// <summary>
    /// Returns the exception of the transaction
    /// </summary>
    /// <param name="messages">Error messages</param>
    /// <param name="statusCode">Error code according to http code</param>
    /// <param name="additionalInfo">Information additional</param>
    public static IActionResult ErrorResponse(
        IEnumerable<string> messages,
        int statusCode = StatusCodes.Status400BadRequest,
        string? additionalInfo = null)
    {
        // Same shape as the single-message overload, but the body carries a sequence of messages.
        return new JsonResult(new ErrorResponse(messages, additionalInfo: additionalInfo))
        {
            StatusCode = statusCode
        };
    }

    /// <summary>
    /// Get error response sorted by field name
    /// </summary>
    /// <param name="message">General information about an error or errors and possibly all field errors appended to the message</param>
    /// <param name="errors">field name:field error</param>
    /// <param name="statusCode">Error code according to http code (400 by default)</param>
    /// <returns>ErrorResponse (message and field errors)</returns>
    public static IActionResult ErrorResponse(string message, Dictionary<string, string> errors, int statusCode = StatusCodes.Status400BadRequest)
    {
        // The dictionary pairs field names with their error text and is handed to the body
        // unchanged.
        return new JsonResult(new ErrorResponse(message, errors))
        {
            StatusCode = statusCode
        };
    }

    /// <summary>
    /// Returns the status of the modification operation of records in the main configuration table
    /// </summary>
    /// <param name="message">General information about an error</param>
    /// <param name="id">Id of the changed recod</param>
    public static IActionResult SuccessResponse(string message, int id, List<string>? errors = null)
    {
        // Converts the id to text, e.g. 42 becomes "42", and reuses the string overload so every
        // success body has one shape.
        return SuccessResponse(message, id.ToString(), errors);
    }

    /// <summary>
    /// Returns the status of the modification operation of records in the main configuration table
    /// </summary>
    /// <param name="message">General information about an error</param>
    /// <param name="id">Id of the changed recod</param>
    public static IActionResult SuccessResponse(string message, Guid id, List<string>? errors = null)
    {
        // The Guid is formatted by its default ToString, the 36-character hyphenated form.
        return SuccessResponse(message, id.ToString(), errors);
    }

    /// <summary>
    /// Returns the status of the modification operation of records in the main configuration table
    /// </summary>
    /// <param name="message">General information about an error</param>
    /// <param name="id">Id of the changed recod</param>
    public static IActionResult SuccessResponse(string message, string? id = null, List<string>? errors = null)
    {
        // Always 200; id and errors may be null, as when CreateResponse passes only a message.
        return new JsonResult(new SuccessResponse(message, id, errors))
        {
            StatusCode = StatusCodes.Status200OK
        };
    }

    public static IActionResult CreateResponse(IOperationResult operation, string successMessage)
    {
        // Only Success yields a message body, with no id; every other status, unknown ones
        // included, goes to CreateNotSuccessResponse.
        return operation.Status switch
        {
            StatusOperation.Success => SuccessResponse(successMessage),

            _ => CreateNotSuccessResponse(operation),
        };
    }

    public static IActionResult CreateResponse<T>(IOperationResult<T> operation)
    {
        // On success the operation's Result itself becomes the JSON body, not wrapped in a
        // SuccessResponse.
        return operation.Status == StatusOperation.Success
            ? new JsonResult(operation.Result)
            {
                StatusCode = StatusCodes.Status200OK
            }
            : CreateNotSuccessResponse(operation);
    }

    public static IActionResult CreateResponse<T>(IOperationResult<T> operation,
                                                  string successMessage,
                                                  List<string>? errors = null)
        where T : IEntity<int>
    {
        // The IEntity<int> constraint lets the success path read Result.Id and reach the int
        // overload, so the body carries the record's id.
        return operation.Status != StatusOperation.Success
            ? CreateNotSuccessResponse(operation)
            : SuccessResponse(successMessage, operation.Result.Id, errors);
    }

    public static IActionResult CreateResponse<TIn, TOut>(IOperationResult<TIn> operation, Func<TOut> func)
    {
        // The operation's result value is never read here; its status only decides whether func
        // runs, and on failure func is never called.
        if (operation.Status != StatusOperation.Success)
        {
            return CreateNotSuccessResponse(operation);
        }

        try
        {
            // func runs inside try, so an exception while building the payload becomes a 400
            // carrying its message instead of propagating.
            return new JsonResult(func())
            {
                StatusCode = StatusCodes.Status200OK
            };
        }
        catch (Exception exc)
        {
            return ErrorResponse(exc.Message);
        }
    }

    public static async Task<IActionResult> CreateResponseAsync<TIn, TOut>(IOperationResult<TIn> operation, Func<Task<TOut>> func)
    {
        if (operation.Status != StatusOperation.Success)
        {
            return CreateNotSuccessResponse(operation);
        }

        try
        {
            // Awaiting inside try catches both exceptions thrown before func returns its task and
            // faults of the task itself.
            return new JsonResult(await func())
            {
                StatusCode = StatusCodes.Status200OK
            };
        }
        catch (Exception exc)
        {
            return ErrorResponse(exc.Message);
        }
    }

    public static IActionResult CreateResponse<TIn, TOut>(IOperationResult<TIn> operation,
                                                          Func<TOut> func,
                                                          CustomMessagesWithStatusOperation messages)
    {
        if (operation.Status != StatusOperation.Success)
        {
            // The custom messages change only this failure path; a payload-factory exception below
            // still reports exc.Message.
            return CreateNotSuccessResponse(operation, messages);
        }

        try
        {
            return new JsonResult(func())
            {
                StatusCode = StatusCodes.Status200OK
            };
        }
        catch (Exception exc)
        {
            return ErrorResponse(exc.Message);
        }
    }

    public static IActionResult CreateNotSuccessResponse(IOperationResult operation)
    {
        // NotFound maps to 404, AccessDenied to 403, and everything else (Exception, Aborted,
        // Conflict, unknown) to 400; the body message is the operation's exception message, or
        // null when there is none.
        return operation.Status switch
        {
            StatusOperation.NotFound => ErrorResponse(operation.Exception?.Message, (int)HttpStatusCode.NotFound),
            StatusOperation.AccessDenied => ErrorResponse(operation.Exception?.Message, (int)HttpStatusCode.Forbidden),
            _ => ErrorResponse(operation.Exception?.Message),
        };
    }

    public static IActionResult CreateNotSuccessResponse(IOperationResult operation,
                                                         CustomMessagesWithStatusOperation messages)
    {
        // Each case uses the custom text unless it is empty. Example: NotFound with
        // NotFoundMessage "Item missing" gives 404 "Item missing", and with "" it gives the
        // exception message. Exception keeps the default 400, while Aborted maps to 403 here but
        // to 400 in the overload without messages.
        return operation.Status switch
        {
            StatusOperation.NotFound => ErrorResponse(messages.NotFoundMessage == string.Empty
                ? operation.Exception?.Message
                : messages.NotFoundMessage,
                (int)HttpStatusCode.NotFound),

            StatusOperation.AccessDenied => ErrorResponse(messages.AccessDeniedMessage == string.Empty
                ? operation.Exception?.Message
                : messages.AccessDeniedMessage,
                (int)HttpStatusCode.Forbidden),

            StatusOperation.Exception => ErrorResponse(messages.ExceptionMessage == string.Empty
                ? operation.Exception?.Message
                : messages.ExceptionMessage),

            StatusOperation.Aborted => ErrorResponse(messages.AbortedMessage == string.Empty
                ? operation.Exception?.Message
                : messages.AbortedMessage,
                (int)HttpStatusCode.Forbidden),

            _ => ErrorResponse(operation.Exception?.Message),
        };
    }

    /// <summary>
    /// Extension that sets the refresh token cookie on the current response.
    /// </summary>
    public static void WriteRefreshTokenCookie(this IHttpContextAccessor httpContextAccessor, string refreshToken)
    {
        var sameSiteMode = SameSiteMode.Lax;

        var httpContext = httpContextAccessor.HttpContext;
        // Outside a request HttpContext can be null; the method then does nothing, and the caller
        // cannot tell whether the cookie was written.
        if (httpContext is null)
        {
            return;
        }

        // HttpOnly keeps the cookie from scripts. Secure follows the request scheme, so over plain
        // HTTP the cookie is still sent. Lax sends it on top-level navigations from other sites
        // but not on cross-site subrequests. No Expires or MaxAge is set, so the browser keeps it
        // as a session cookie.
        httpContext.Response.Cookies.Append(
            "RefreshToken",
            refreshToken,
            new CookieOptions
            {
                HttpOnly = true,
                Secure = httpContext.Request.IsHttps,
                SameSite = sameSiteMode
            });
    }

    /// <summary>
    /// Wraps the value's ToString in double quotes, e.g. report becomes "report", and an enum gives
    /// its member name; being generic lets Select use it as a method group.
    /// </summary>
    private static string ToQuotedString<T>(this T input)
    {
        return $"\"{input}\"";
    }

    #region Messages with shared localization resources

    public static string GetNoAccessToResourceMessage(
        string inaccessibleResource,
        ResourceType resourceType,
        IStringLocalizer<SharedResource> localizer)
    {
        // The localized template takes {0} as the resource and {1} as its type, both quoted.
        return string.Format(
            localizer["NoAccessToResource"],
            inaccessibleResource.ToQuotedString(),
            resourceType.ToQuotedString());
    }

    public static string GetNoAccessToResourcesMessage(
        IEnumerable<string> inaccessibleResources,
        ResourceType resourceType,
        IStringLocalizer<SharedResource> localizer)
    {
        // Count() and then Single() enumerate the input more than once. Exactly one item gives the
        // singular text. Any other count, zero included, uses the plural template with the names
        // sorted by the default comparer, quoted and comma-joined: ["b","a"] gives "a", "b". An
        // empty input leaves {0} empty.
        return inaccessibleResources.Count() == 1
            ? GetNoAccessToResourceMessage(
                inaccessibleResources.Single(),
                resourceType,
                localizer)
            : string.Format(
                localizer["NoAccessToResources"],
                string.Join(", ", inaccessibleResources.Order().Select(ToQuotedString)),
                resourceType.ToQuotedString());
    }

    public static string GetNoAccessToAssociatedResourcesMessage(
        string targetResource,
        ResourceType targetResourceType,
        IEnumerable<string> inaccessibleAssociatedResources,
        IStringLocalizer<SharedResource> localizer)
    {
        // Template slots: {0} the target, {1} its type, {2} the sorted, quoted, comma-joined list
        // of associated resources.
        return string.Format(
            localizer["NoAccessToAssociatedResources"],
            targetResource.ToQuotedString(),
            targetResourceType.ToQuotedString(),
            string.Join(
                ", ",
                inaccessibleAssociatedResources.Order().Select(ToQuotedString)));
    }

    #endregion

    #region Helper methods for controllers

    /// <summary>
    /// Thin wrappers that fix the status code so controllers pass no numbers: 404 here, then 400
    /// and 500 below.
    /// </summary>
    public static IActionResult NotFoundResponse(string message)
    {
        return ErrorResponse(message, StatusCodes.Status404NotFound);
    }

    public static IActionResult BadRequestResponse(string message)
    {
        return ErrorResponse(message, StatusCodes.Status400BadRequest);
    }

    public static IActionResult ServerErrorResponse(string message)
    {
        return ErrorResponse(message, StatusCodes.Status500InternalServerError);
    }

    /// <summary>
    /// The text comes from the shared resource key and is sent as a 500.
    /// </summary>
    public static IActionResult UnexpectedExceptionResponse(IStringLocalizer<SharedResource> localizer)
    {
        return ServerErrorResponse(localizer["UnexpectedExceptionHasOccurred"]);
    }

    /// <summary>
    /// Uses the default localized text and delegates to the string overload, which returns 403.
    /// </summary>
    public static IActionResult AccessDeniedResponse(IStringLocalizer<SharedResource> localizer)
    {
        return AccessDeniedResponse(localizer["AccessDenied"]);
    }

    public static IActionResult AccessDeniedResponse(string message)
    {
        return ErrorResponse(message, StatusCodes.Status403Forbidden);
    }

    public static string UnexpectedOperationStatusLogMessage(StatusOperation status, string operation)
    {
        // The status is written by its enum name, e.g. NotFound gives "NotFound".
        return UnexpectedOperationStatusLogMessage(status.ToString(), operation);
    }

    public static string UnexpectedOperationStatusLogMessage(string status, string operation)
    {
        // Example: ("Aborted", "DeleteUser") gives "Unexpected status 'Aborted' of operation
        // 'DeleteUser'."
        return $"Unexpected status '{status}' of operation '{operation}'.";
    }

    /// <summary>
    /// Walks the InnerException chain and puts each message on its own line, with a blank line
    /// between levels: "A" with inner "B" gives "A", an empty line, then "B", each line ending in a
    /// newline.
    /// </summary>
    public static string GetFullMessage(this Exception exception)
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine(exception.Message);

        var innerException = exception.InnerException;
        while (innerException is not null)
        {
            s.AppendLine();
            s.AppendLine(innerException.Message);

            innerException = innerException.InnerException;
        }

        return s.ToString();
    }

    public static void HandleOperationResult(IOperationResult result, ILogger logger, string operation)
    {
        // Only the Exception status with an attached exception is logged as an error; the listed
        // known statuses are silent, and any other status logs the unexpected-status text naming
        // the operation.
        switch (result.Status)
        {
            case StatusOperation.Exception:
                var possibleException = result.Exception;
                // An Exception status without an exception object logs nothing.
                if (possibleException is null)
                {
                    break;
                }

                logger.LogError(possibleException, possibleException.Message);
                break;

            case StatusOperation.Success:
            case StatusOperation.NotFound:
            case StatusOperation.AccessDenied:
            case StatusOperation.Aborted:
            case StatusOperation.Conflict:
                break;

            default:
                logger.LogError(UnexpectedOperationStatusLogMessage(result.Status, operation));
                break;
        }
    }

    public static IActionResult CreateResponse<T>(IOperationResult<T> result, IStringLocalizer<SharedResource> localizer)
    {
        if (result.Status == StatusOperation.Success)
        {
            // Success returns 200 with result.Value through OkObjectResult rather than JsonResult.
            return new OkObjectResult(result.Value);
        }
        
        // The cast is needed: without it, overload resolution would pick this generic overload
        // again and recurse forever, so it routes to the non-generic localizer overload.
        return CreateResponse((IOperationResult)result, localizer);
    }

    public static IActionResult CreateResponse(IOperationResult result, IStringLocalizer<SharedResource> localizer)
    {
        // A null Message falls back to localized text for AccessDenied, Exception and Aborted,
        // while Success and NotFound pass Message as is. Aborted gives 400. Statuses not listed,
        // Conflict included, give the generic localized 500.
        return result.Status switch
        {
            StatusOperation.Success => SuccessResponse(result.Message),
            StatusOperation.NotFound => NotFoundResponse(result.Message),
            StatusOperation.AccessDenied => AccessDeniedResponse(result.Message ?? localizer["AccessDenied"]),
            StatusOperation.Exception or StatusOperation.Exception => ServerErrorResponse(result.Message ?? localizer["UnexpectedExceptionHasOccurred"]),
            StatusOperation.Aborted => ErrorResponse(result.Message ?? localizer["OperationWasCanceled"]),
            _ => UnexpectedExceptionResponse(localizer),
        };
    }

    #endregion
}
