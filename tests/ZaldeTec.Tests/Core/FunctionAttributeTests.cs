/*
 * Reads the FunctionAttribute on FunctionType members and checks the group, the supported
 * databases, the field types the function applies to, and whether it is written with brackets.
 */
using Xunit;
using ZaldeTec.Core.Attributes;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZaldeTec.Tests.Core;

public class FunctionAttributeTests
{
    [Fact]
    public void Every_function_type_describes_itself()
    {
        // The function catalogue reads the attribute of every member.
        Assert.All(Enum.GetValues<FunctionType>(), f => Assert.NotNull(f.GetAttribute<FunctionAttribute>()));
    }

    [Fact]
    public void A_database_restricted_function_lists_only_its_databases()
    {
        // Median is limited to ClickHouse, so its list holds that single entry rather than All.
        var median = FunctionType.Median.GetAttribute<FunctionAttribute>()!;

        Assert.Equal(FunctionsGroup.Aggregate, median.FunctionsGroup);
        Assert.Equal([DataBaseSupport.Clickhouse], median.DataBaseSupports);
    }

    [Fact]
    public void A_numeric_group_applies_to_numeric_types_only()
    {
        // AVG runs on any database, which the single All entry shows, and it accepts Decimal
        // fields but not String fields.
        var avg = FunctionType.AVG.GetAttribute<FunctionAttribute>()!;

        Assert.Equal([DataBaseSupport.All], avg.DataBaseSupports);
        Assert.Contains(DataSetFieldDataType.Decimal, avg.ApplicableTo);
        Assert.DoesNotContain(DataSetFieldDataType.String, avg.ApplicableTo);
    }

    [Fact]
    public void Brackets_follow_the_syntax()
    {
        Assert.True(FunctionType.Now.GetAttribute<FunctionAttribute>()!.WithBrackets);
        Assert.False(FunctionType.Interval.GetAttribute<FunctionAttribute>()!.WithBrackets);
    }
}
