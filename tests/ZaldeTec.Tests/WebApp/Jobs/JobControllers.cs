/*
 * Builds controllers of the running server from a request scope and reads their results as a
 * status code and a JSON element.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>Controllers of the running server made in a request scope, and their answers read as (status, JSON).</summary>
internal static class JobControllers
{
    public static T Create<T>(AsyncServiceScope scope) where T : ControllerBase
    {
        // Constructor arguments are resolved from the scope's provider, so the controller gets the
        // same scoped services as the test.
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        // The HttpContext comes from the scope's IHttpContextAccessor, so the controller's
        // Response and signed-in user are that scope's.
        controller.ControllerContext = new ControllerContext
        {
            HttpContext = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext!,
        };
        return controller;
    }

    public static (int Status, JsonElement Body) Read(IActionResult result, HttpResponse? response = null)
    {
        var (status, value) = result switch
        {
            JsonResult json => (json.StatusCode, json.Value),
            ObjectResult obj => (obj.StatusCode, obj.Value),
            StatusCodeResult code => (code.StatusCode, null),
            _ => throw new InvalidOperationException(result.GetType().Name),
        };
        // An explicit status on the result wins; otherwise a nonzero response status is used;
        // otherwise 200. For example, an ObjectResult with no status and a response status of 0
        // reads as 200.
        status ??= response?.StatusCode is { } s && s != 0 ? s : 200;
        return (status.Value, JsonSerializer.SerializeToElement(value));
    }
}
