/*
 * Runs IdResourceFilterHandler on a SecurityFilter over three in-memory themes with Ids 1, 2 and
 * 3, and returns the Ids that remain after the handler's expressions are applied.
 */
using Xunit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers.FilterHandlers;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// A security rule on the Id attribute narrows a resource query to the ids it lists.
/// </summary>
public sealed class SecurityFilterHandlerTests
{
    private static int[] Apply(SecurityFilter filter)
    {
        var themes = new[] { new Theme { Id = 1 }, new Theme { Id = 2 }, new Theme { Id = 3 } }.AsQueryable();
        var handler = new IdResourceFilterHandler<Theme>();
        // The handler must accept the filter; otherwise the test fails here, before HandleAsync
        // runs.
        Assert.True(handler.CanHandle(filter));
        var context = new EntityFilterContext<Theme>([]);
        // GetResult rethrows the handler's own exception rather than an AggregateException, which
        // lets the second test expect NotSupportedException.
        handler.HandleAsync(context, filter).GetAwaiter().GetResult();
        // Each collected expression is applied as one more Where, so several expressions must all
        // hold. For ["1", "3"] only themes 1 and 3 pass.
        return context.Expressions.Aggregate(themes, (q, e) => q.Where(e)).Select(t => t.Id).ToArray();
    }

    [Fact]
    public void IdInList_KeepsTheListedResources()
    {
        var ids = Apply(new SecurityFilter { Attribute = "Id", FilterType = FilterType.@in, Values = ["1", "3"] });
        Assert.Equal([1, 3], ids);
    }

    [Fact]
    public void IdFilterWithUnsupportedType_Throws()
    {
        Assert.Throws<NotSupportedException>(() =>
            Apply(new SecurityFilter { Attribute = "Id", FilterType = FilterType.like, Values = ["1"] }));
    }
}
