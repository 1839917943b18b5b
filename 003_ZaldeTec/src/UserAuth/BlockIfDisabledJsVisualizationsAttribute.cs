/*
 * Resource filter that stops a controller or action before model binding when the app settings
 * turn JavaScript visualizations off. In that case it answers with a localized JSON error instead
 * of running the action.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Responses;

namespace ZaldeTec.UserAuth;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class BlockIfDisabledJsVisualizationsAttribute : Attribute, IAsyncResourceFilter
{
    public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
    {
        var stringLocalizer = context.HttpContext.RequestServices.GetRequiredService<IStringLocalizer<SharedResource>>();

        var options = context.HttpContext.RequestServices.GetRequiredService<IOptions<AppSettings>>().Value;
        if (options.IsJsVisualizationDisabled)
        {
            // Setting Result short-circuits the pipeline, so the action never runs and the client
            // gets a 405 with the localized message.
            context.Result = new JsonResult(new ErrorResponse(stringLocalizer["JsVisualizationsDisabled"]))
            {
                StatusCode = StatusCodes.Status405MethodNotAllowed
            };
        }
        else
        {
            // The request continues only when the feature is enabled.
            await next();
        }
    }
}
