/*
 * Wraps each MVC action execution in an activity from a static source, so tracing listeners see a
 * span covering the action.
 */
using System.Diagnostics;

using Microsoft.AspNetCore.Mvc.Filters;

namespace ZaldeTec.Middlewares;

public class DetailedTracingActionFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        using var actionActivity = _activitySource.StartActivity("Enpoint");

        await next();
    }

    private static readonly ActivitySource _activitySource = new("Endpoint");
}
