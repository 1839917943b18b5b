/*
 * Applies StringFilter and DateFilter criteria to in-memory queries through ApplyFilter and checks
 * the matching rules for case, nulls, negation and combined criteria. It also checks splitting a
 * filter at a separator and a JSON round trip. Names mixes upper and lower case and includes a
 * null, so each rule's handling of both shows up in the result.
 */
using System.Text.Json;
using Xunit;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Filters;

namespace ZaldeTec.Tests.Core;

public class QueryFilterTests
{
    private static readonly string[] Names = ["Sales Report", "sales", "Costs", null];

    private static string[] Apply(StringFilter filter) => Names.AsQueryable().ApplyFilter(filter).ToArray();

    [Fact]
    public void Contains_ignores_case_and_skips_nulls()
    {
        Assert.Equal(["Sales Report", "sales"], Apply(new StringFilter { Contains = "SALES" }));
    }

    [Fact]
    public void Strict_contains_respects_case()
    {
        Assert.Equal(["sales"], Apply(new StringFilter { StrictContains = "sales" }));
    }

    [Fact]
    public void Negated_criteria_keep_nulls()
    {
        // Both sales names start with "sal" when case is ignored, so they drop out. The null stays
        // because the negated criterion keeps entries with no value.
        Assert.Equal(["Costs", null], Apply(new StringFilter { NotStartsWith = "sal" }));
    }

    [Fact]
    public void Criteria_combine_with_and()
    {
        // Contains keeps both sales names, and NotEqual then removes Sales Report, so only entries
        // that meet every criterion remain.
        Assert.Equal(["sales"], Apply(new StringFilter { Contains = "sales", NotEqual = "Sales Report" }));
    }

    [Fact]
    public void Contains_splits_at_the_separator_into_trimmed_parts()
    {
        // Empty parts between separators are dropped and the spaces around parts are trimmed, so
        // "a, b,,c" gives a, b and c.
        var parts = new StringFilter { Contains = "a, b,,c" }.ToStringFilterCollection(",");

        Assert.Equal(["a", "b", "c"], parts.Select(p => p.Contains.GetValue()));
    }

    [Fact]
    public void A_filter_read_from_json_sets_only_the_given_criteria()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // An explicit null sets the criterion with a null value, which differs from leaving the
        // key out: Equal has a value of null while StartsWith has none. Serializing writes back
        // exactly the two keys that were given.
        var filter = JsonSerializer.Deserialize<StringFilter>("""{"contains":"rep","equal":null}""", options)!;

        Assert.Equal("rep", filter.Contains.GetValue());
        Assert.True(filter.Equal.HasValue);
        Assert.Null(filter.Equal.GetValue());
        Assert.False(filter.StartsWith.HasValue);
        Assert.Equal("""{"contains":"rep","equal":null}""", JsonSerializer.Serialize(filter, options));
    }

    [Fact]
    public void Date_between_includes_the_whole_last_day()
    {
        var filter = new DateFilter
        {
            Between = new Between<DateTimeOffset>(new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero),
                new DateTimeOffset(2024, 3, 2, 0, 0, 0, TimeSpan.Zero))
        };
        // The range ends at 2 March but counts the whole of that day. So 23:59 on 2 March matches,
        // while 23:00 on 29 February and one second into 3 March do not.
        DateTime[] dates = [new(2024, 2, 29, 23, 0, 0), new(2024, 3, 2, 23, 59, 0), new(2024, 3, 3, 0, 0, 1)];

        Assert.Equal([dates[1]], dates.AsQueryable().ApplyFilter(filter).ToArray());
    }
}
