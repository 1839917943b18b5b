using System.Text.Json;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace ZaldeTec.Core.Query;

/// <summary>
/// Binds a page request (paging, search text, sort, filters) from the JSON body of the request
/// with the application's JSON options. An empty body binds the request with every part unset.
/// </summary>
public sealed class QueryModelBinder : IModelBinder
{
    public async Task BindModelAsync(ModelBindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        var httpContext = bindingContext.HttpContext;
        var options = httpContext.RequestServices.GetService<IOptions<Microsoft.AspNetCore.Mvc.JsonOptions>>()?.Value.JsonSerializerOptions
                      ?? httpContext.RequestServices.GetService<IOptions<JsonOptions>>()?.Value.SerializerOptions
                      ?? new JsonSerializerOptions(JsonSerializerDefaults.Web);

        object? model;
        try
        {
            model = httpContext.Request.ContentLength == 0
                ? JsonSerializer.Deserialize("{}", bindingContext.ModelType, options)
                : await JsonSerializer.DeserializeAsync(httpContext.Request.Body, bindingContext.ModelType, options, httpContext.RequestAborted);
        }
        catch (JsonException e)
        {
            bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, e, bindingContext.ModelMetadata);
            bindingContext.Result = ModelBindingResult.Failed();
            return;
        }

        bindingContext.Result = ModelBindingResult.Success(model);
    }
}
