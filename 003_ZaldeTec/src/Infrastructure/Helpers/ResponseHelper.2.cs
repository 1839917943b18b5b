/*
 * Shapes controller results by mapping operation outcomes, by status, to JSON responses with
 * matching HTTP codes. The error text comes from the operation's exception, from caller-supplied
 * custom messages or from localized fallbacks. On success a method either serializes the result,
 * runs a caller delegate whose exceptions become 400 errors, or returns a SuccessResponse with an
 * id. Smaller helpers build quoted, localized access-denied texts, log operation outcomes, flatten
 * exception chains and write the refresh-token cookie. The methods keep no state; they only
 * combine their arguments with the localizer and the response types.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using System.Text;
using StatusOperation = ZaldeTec.Core.Operations.StatusOperation;

namespace ZaldeTec.Infrastructure.Helpers
{
	public static class ResponseHelper
    {
        #region Error responses

        /// <summary>
        /// Creates error message
        /// </summary>
        /// <param name="message">Message of the error</param>
        /// <returns>Formatted error-message</returns>
        public static IActionResult ErrorResponse(string message, int statusCode = 400, string? additionalInfo = null)
        {
            // Both ErrorResponse overloads wrap the message in the shared ErrorResponse body and
            // set the code on a JsonResult, so the body is JSON whatever code is chosen; the
            // default code is 400.
            return new JsonResult(new ErrorResponse(message, additionalInfo: additionalInfo))
            {
                StatusCode = statusCode
            };
        }
        /// <summary>
        /// Carries a key-to-message map alongside the main message, for callers that report several
        /// field errors at once.
        /// </summary>
        public static IActionResult ErrorResponse(string message, Dictionary<string, string> errors, int statusCode = 400)
        {
            return new JsonResult(new ErrorResponse(message, errors: errors))
            {
                StatusCode = statusCode
            };
        }

        #endregion

        #region Success responses

        /// <summary>
        /// Creates OK response.
        /// Intended for update operations.
        /// </summary>
        /// <param name="message">Success message</param>
        /// <param name="id">Id of updated object</param>
        /// <param name="errors">List of errors</param>
        /// <returns>Formatted success-message</returns>
        public static IActionResult SuccessResponse(string message, int id, List<string>? errors = null)
        {
            // The int and Guid overloads only turn the id into its string form and defer to the
            // string overload, so every success body has the same shape; for example, id 42 is
            // sent as "42".
            return SuccessResponse(message, id.ToString(), errors);
        }

        public static IActionResult SuccessResponse(string message, Guid id, List<string>? errors = null)
        {
            return SuccessResponse(message, id.ToString(), errors);
        }

        /// <summary>
        /// Creates OK response.
        /// Intended for delete operations.
        /// </summary>
        /// <param name="message">Success message</param>
        /// <param name="errors">List of errors</param>
        /// <returns>Formatted success-message</returns>
        public static IActionResult SuccessResponse(string message, string? id = null, List<string>? errors = null)
        {
            // The status is always 200; when an errors list is given, it travels inside the
            // success body and does not change the code.
            return new JsonResult(new SuccessResponse(message, id, errors))
            {
                StatusCode = StatusCodes.Status200OK
            };
        }

        #endregion

        #region Operation responses

        /// <summary>
        /// Creates success response for DELETE and GET methods.
        /// </summary>
        public static IActionResult CreateResponse(IOperationResult operation, string successMessage)
        {
            // Any status other than Success goes to the status-to-error mapping, so the success
            // message is sent only for successful operations.
            if (operation.Status != StatusOperation.Success)
            {
                return CreateResponse(operation);
            }

            return SuccessResponse(successMessage);
        }

        /// <summary>
        /// Creates success response for GET method.
        /// </summary>
        public static IActionResult CreateResponse<T>(IOperationResult<T> operation)
        {
            if (operation.Status != StatusOperation.Success)
            {
                return CreateResponse(operation);
            }

            // The operation's own Result is serialized as the body.
            return new JsonResult(operation.Result)
            {
                StatusCode = StatusCodes.Status200OK
            };
        }

        /// <summary>
        /// Creates response.
        /// Intended for create operations.
        /// </summary>
        public static IActionResult CreateResponse<T>(IOperationResult<T> operation, string successMessage, List<string>? errors = null)
            where T : Core.Interfaces.Models.IEntity<int>
        {
            if (operation.Status != StatusOperation.Success)
            {
                return CreateResponse(operation);
            }

            // The created entity's integer Id is returned so clients can address it; for example,
            // a new entity with Id 7 yields a 200 body with id "7".
            return SuccessResponse(successMessage, operation.Result.Id, errors);
        }

        public static IActionResult CreateResponse<TIn, TOut>(IOperationResult<TIn> operation, Func<TOut> func)
        {
            // func is invoked only after the status check passes, so a failed operation never
            // reaches the projection.
            if (operation.Status != StatusOperation.Success)
            {
                return CreateResponse(operation);
            }

            try
            {
                return new JsonResult(func())
                {
                    StatusCode = StatusCodes.Status200OK
                };
            }
            catch (Exception exception)
            {
                // An exception thrown while projecting becomes a 400 with the exception's message
                // instead of propagating up the pipeline.
                return ErrorResponse(exception.Message);
            }
        }

        public static async Task<IActionResult> CreateResponseAsync<TIn, TOut>(IOperationResult<TIn> operation, Func<Task<TOut>> func)
        {
            if (operation.Status != StatusOperation.Success)
            {
                return CreateResponse(operation);
            }

            try
            {
                // Because the await sits inside the try, faults of the returned task are caught as
                // well as synchronous throws from func.
                return new JsonResult(await func())
                {
                    StatusCode = StatusCodes.Status200OK
                };
            }
            catch (Exception exception)
            {
                return ErrorResponse(exception.Message);
            }
        }

        public static IActionResult CreateResponse<TIn, TOut>(IOperationResult<TIn> operation, Func<TOut> func, CustomMessagesWithStatusOperation messages)
        {
            if (operation.Status != StatusOperation.Success)
            {
                // Failures go through the custom-message mapping, while projection errors below
                // still use the raw exception text.
                return CreateResponse(operation, messages);
            }

            try
            {
                return new JsonResult(func())
                {
                    StatusCode = StatusCodes.Status200OK
                };
            }
            catch (Exception exception)
            {
                return ErrorResponse(exception.Message);
            }
        }

        /// <summary>
        /// Creates error response.
        /// </summary>
        public static IActionResult CreateResponse(IOperationResult operation)
        {
            // NotFound maps to 404 and AccessDenied to 403; every other status, including
            // Exception and TaskAborted, falls to 400. The message is the operation's exception
            // text, or null when no exception was recorded.
            var result = operation.Status switch
            {
                StatusOperation.NotFound => ErrorResponse(operation.Exception?.Message, StatusCodes.Status404NotFound),
                StatusOperation.AccessDenied => ErrorResponse(operation.Exception?.Message, StatusCodes.Status403Forbidden),
                _ => ErrorResponse(operation.Exception?.Message, StatusCodes.Status400BadRequest)
            };

            return result;
        }

        public static IActionResult CreateResponse(IOperationResult operation, CustomMessagesWithStatusOperation messages)
        {
            // A custom message replaces the exception text only when it differs from the empty
            // default; for example, a NotFoundMessage of "Order missing" is sent with 404, while
            // an empty one sends the exception's message. Unlike the overload above, TaskAborted
            // answers 403 here, and statuses without a custom slot fall to 400 with the exception
            // text.
            var result = operation.Status switch
            {
                StatusOperation.NotFound => ErrorResponse(messages.NotFoundMessage == string.Empty ? operation.Exception?.Message : messages.NotFoundMessage, StatusCodes.Status404NotFound),
                StatusOperation.AccessDenied => ErrorResponse(messages.AccessDeniedMessage == string.Empty ? operation.Exception?.Message : messages.AccessDeniedMessage, StatusCodes.Status403Forbidden),
                StatusOperation.Exception => ErrorResponse(messages.ExceptionMessage == string.Empty ? operation.Exception?.Message : messages.ExceptionMessage, StatusCodes.Status400BadRequest),
                StatusOperation.TaskAborted => ErrorResponse(messages.AbortedMessage == string.Empty ? operation.Exception?.Message : messages.AbortedMessage, StatusCodes.Status403Forbidden),
                _ => ErrorResponse(operation.Exception?.Message, StatusCodes.Status400BadRequest)
            };

            return result;
        }

        #endregion

        #region Context

        public static void WriteRefreshTokenCookie(this IHttpContextAccessor httpContextAccessor,
            string refreshToken)
        {
            // Lax lets the cookie travel with top-level navigations from other sites but not with
            // cross-site subrequests.
            var sameSite = SameSiteMode.Lax;

            // When no HTTP context is available, the null-conditional skips the write silently.
            // HttpOnly keeps the token from client script, and Secure limits the cookie to HTTPS.
            httpContextAccessor.HttpContext?.Response.Cookies.Append("RefreshToken", refreshToken,
                new CookieOptions
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = sameSite,
                });
        }

        #endregion

        private static string ToQuotedString<T>(this T input)
        {
            // Wraps the value's ToString in double quotes; for example, 5 becomes "5" with the
            // quotes included, and an enum value prints as its member name in quotes.
            return $"\"{input}\"";
        }

        public static string GetNoAccessToResourceMessage(string inaccessibleResource, ResourceType resourceType, IStringLocalizer<SharedResource> localizer)
        {
            // The localized NoAccessToResource template receives the quoted resource as argument 0
            // and the quoted resource type as argument 1.
            return string.Format(localizer["NoAccessToResource"], inaccessibleResource.ToQuotedString(), resourceType.ToQuotedString());
        }

        public static string GetNoAccessToResourcesMessage(IEnumerable<string> inaccessibleResources, ResourceType resourceType, IStringLocalizer<SharedResource> localizer)
        {
            // Count() enumerates the sequence; exactly one item reuses the singular wording, while
            // zero or several items use the plural template.
            switch (inaccessibleResources.Count())
            {
                case 1:
                    return GetNoAccessToResourceMessage(inaccessibleResources.Single(), resourceType, localizer);
                default:
                    {
                        // Items are sorted and each is quoted before joining, so the text does not
                        // depend on input order; for example, b, a becomes "a", "b".
                        string groupedStringValue = string.Join(", ", inaccessibleResources.Order().Select(ToQuotedString));

                        return string.Format(localizer["NoAccessToResources"], groupedStringValue, resourceType.ToQuotedString());
                    }
            }
        }

        public static string GetNoAccessToAssociatedResourcesMessage(string targetResource, ResourceType targetResourceType, IEnumerable<string> inaccessibleAssociatedResources, IStringLocalizer<SharedResource> localizer)
        {
            // Uses the same sorted, quoted join as above; the template gets the target, its type
            // and the list as arguments 0, 1 and 2.
            string groupedStringValue = string.Join(", ", inaccessibleAssociatedResources.Order().Select(ToQuotedString));

            return string.Format(localizer["NoAccessToAssociatedResources"], targetResource.ToQuotedString(), targetResourceType.ToQuotedString(), groupedStringValue);
        }

        /// <summary>
        /// Creates not found response with msg passed.
        /// </summary>
        /// <param name="message">Message to pass.</param>
        /// <returns>Not found action result.</returns>
        public static IActionResult NotFoundResponse(string message)
        {
            // This and the following helpers fix one status code each, 404 here and then 400, 500
            // and 403, all with the same JSON error body.
            return ErrorResponse(message, StatusCodes.Status404NotFound);
        }

        /// <summary>
        /// Creates bad request with msg passed.
        /// </summary>
        /// <param name="message">Message to pass.</param>
        /// <returns>Action result.</returns>
        public static IActionResult BadRequestResponse(string message)
        {
            return ErrorResponse(message, StatusCodes.Status400BadRequest);
        }

        /// <summary>
        /// Creates server error with msg passed.
        /// </summary>
        /// <param name="message">Message to pass.</param>
        /// <returns>Action result.</returns>
        public static IActionResult ServerErrorResponse(string message)
        {
            return ErrorResponse(message, StatusCodes.Status500InternalServerError);
        }

        /// <summary>
        /// Creates error action result for unexpected exceptions.
        /// </summary>
        /// <returns>Action result that corresponds short unexpected exception description.</returns>
        public static IActionResult UnexpectedExceptionResponse(IStringLocalizer<SharedResource> localizer)
        {
            // The localized string is passed where a string is expected, through LocalizedString's
            // implicit conversion.
            return ServerErrorResponse(localizer["UnexpectedExceptionHasOccurred"]);
        }

        /// <summary>
        /// Creates error action result when access, to some resource requested by user, was denied.
        /// </summary>
        /// <returns>Action result that corresponds short "access denied" description.</returns>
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
            return UnexpectedOperationStatusLogMessage(status.ToString(), operation);
        }

        public static string UnexpectedOperationStatusLogMessage(string status, string operation)
        {
            // For example, status Exception and operation "Delete" give: Unexpected status
            // 'Exception' of operation 'Delete'.
            return $"Unexpected status '{status}' of operation '{operation}'.";
        }

        public static string GetFullMessage(this Exception exception)
        {
            // Each message ends with a line break, and each inner exception is preceded by an
            // extra blank line, innermost last; for example, outer "A" with inner "B" gives A, an
            // empty line, then B, each followed by a newline.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(exception.Message);
            for(Exception? currentException = exception.InnerException; currentException is not null; currentException = currentException.InnerException)
            {
                sb.AppendLine();
                sb.AppendLine(currentException.Message);
            }
            return sb.ToString();
        }

        /// <summary>
		/// Gets generic error message for MVC controler.
		/// </summary>
		/// <param name="modelError">Modal error.</param>
		/// <returns>Generic <see cref="string"/> error messages.</returns>
		private static string GetErrorMessage(ModelError modelError)
        {
            return !string.IsNullOrEmpty(modelError.ErrorMessage) ? modelError.ErrorMessage : "The input was not valid";
        }

        public static void HandleOperationResult(IOperationResult result, ILogger logger, string operation)
        {
            // Only Exception statuses with a recorded exception are logged, with the exception
            // attached; the other listed statuses are ignored, and any unlisted status is logged
            // as unexpected together with the operation name.
            switch (result.Status)
            {
                case StatusOperation.NotFound: break;
                case StatusOperation.AccessDenied: break;
                case StatusOperation.TaskAborted: break;
                case StatusOperation.Success: break;
                case StatusOperation.UnknownError: break;
                case StatusOperation.Exception:
                    {
                        if (result.Exception is Exception exception)
                        {
                            logger.LogError(exception, exception.Message);
                        }
                        break;
                    }
                default:
                    {
                        logger.LogError(ResponseHelper.UnexpectedOperationStatusLogMessage(result.Status, operation));
                        break;
                    }
            }
        }

        public static IActionResult CreateResponse<T>(IOperationResult<T> result, IStringLocalizer<SharedResource> localizer)
        {
            // Success returns a 200 OkObjectResult with the result's Value; any other status is
            // passed on together with the localizer.
            return result.Status == Core.Operations.StatusOperation.Success ? new OkObjectResult(result.Value) : CreateResponse(result, localizer);
        }

        public static IActionResult CreateResponse(IOperationResult result, IStringLocalizer<SharedResource> localizer)
        {
            // The result's own Message is preferred, and a localized text fills in only when it is
            // null. Exception and UnknownError share 500, TaskAborted uses the default 400, and
            // unlisted statuses get the generic 500 message.
            var actionResult = result.Status switch
            {
                StatusOperation.Success => SuccessResponse(result.Message),
                StatusOperation.NotFound => NotFoundResponse(result.Message),
                StatusOperation.AccessDenied => AccessDeniedResponse(result.Message ?? localizer["AccessDenied"]),
                StatusOperation.Exception or StatusOperation.UnknownError => ServerErrorResponse(result.Message ?? localizer["UnexpectedExceptionHasOccurred"]),
                StatusOperation.TaskAborted => ErrorResponse(result.Message ?? localizer["OperationWasCanceled"]),
                _ => UnexpectedExceptionResponse(localizer),
            };

            return actionResult;
        }

        /// <summary>
        /// Содержит кастомные сообщения для действия с операциями
        /// </summary>
        public readonly record struct CustomMessagesWithStatusOperation
        {
            /// <summary>
            /// The explicit parameterless constructor lets the property initializers run on new();
            /// a default(...) instance skips them and leaves every message null.
            /// </summary>
            public CustomMessagesWithStatusOperation()
            {
            }

            /// <summary>
            /// Empty is the marker that the custom mapping checks with ==, and it means fall back
            /// to the exception text.
            /// </summary>
            public string SuccessMessage { get; init; } = string.Empty;

            public string AccessDeniedMessage { get; init; } = string.Empty;

            public string NotFoundMessage { get; init; } = string.Empty;

            public string AbortedMessage { get; init; } = string.Empty;

            public string ExceptionMessage { get; init; } = string.Empty;
        }

    }
}
