/*
 * Resource filter that lets a request through only when the configured data warehouse type is one
 * of the types given to the attribute. Otherwise it returns a 501 JSON error naming that type.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.Etl;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.Extensions;
using System.Linq;

namespace ZaldeTec.UserAuth;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class BlockIfNotSupportedDwhTypeAttribute : Attribute, IAsyncResourceFilter
{
    private readonly DataSourceType[] _supportedDwhTypes;

    /// <summary>
    /// With no arguments, params yields an empty array, so every request is blocked.
    /// </summary>
    public BlockIfNotSupportedDwhTypeAttribute(params DataSourceType[] supportedDwhTypes)
    {
        _supportedDwhTypes = supportedDwhTypes;
    }

    public async Task OnResourceExecutionAsync(ResourceExecutingContext context, ResourceExecutionDelegate next)
    {
        DataSourceType dataWarehouseSourceType =
            context.HttpContext.RequestServices.GetRequiredService<IOptions<DatabaseSettings>>().Value
                .GetDataWarehouseSourceType();

        // The warehouse type is read from settings on each request, not when the attribute is
        // constructed.
        if (!_supportedDwhTypes.Contains(dataWarehouseSourceType))
        {
            var stringLocalizer = context.HttpContext.RequestServices.GetRequiredService<IStringLocalizer<EtlApiController>>();
            // The type's enum name is passed as the localizer argument, so the
            // NotImplementedForDwh text is formatted with it.
            string message = stringLocalizer["NotImplementedForDwh", dataWarehouseSourceType.ToString()];

            context.Result = new JsonResult(new ErrorResponse(message))
            {
                StatusCode = StatusCodes.Status501NotImplemented
            };
        }
        else
        {
            await next();
        }
    }
}
