/*
 * Action filter that only awaits the next step, so marked methods run unchanged.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth;

[AttributeUsage(AttributeTargets.Method)]
public sealed class CommunityAccessAttribute : Attribute, IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        await next();
    }
}
