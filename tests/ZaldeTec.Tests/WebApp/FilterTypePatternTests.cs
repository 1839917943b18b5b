using Xunit;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.ExpressionBuilder;

namespace ZaldeTec.Tests.WebApp;

public class FilterTypePatternTests
{
    // Contains-filters become LIKE patterns with the LIKE wildcards of the value escaped;
    // equality is no pattern filter (its value is compared as a literal).
    [Fact]
    public void LikeFilterBuildsEscapedContainsPattern()
    {
        Assert.True(FilterType.like.IsPatternFilter());
        Assert.False(FilterType.eq.IsPatternFilter());
        Assert.Equal("%a\\_b\\%%", FilterType.like.BuildSqlLikePattern("a_b%"));
        Assert.Equal("x%", FilterType.notstarts.BuildSqlLikePattern("x"));
    }
}
