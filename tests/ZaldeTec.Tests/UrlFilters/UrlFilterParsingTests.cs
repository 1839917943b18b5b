/*
 * Tests the URL filter language, where input takes the form 'dataset'.[field] operator values.
 * FilterNode.TryParse turns a single comparison into an OperationNode and an and-joined pair into
 * an AndNode. The visitor rejects unsupported operators and or-combinations with dedicated
 * exception types, and TryParse returns false on unparseable input.
 */
using Antlr4.Runtime;
using Xunit;
using ZaldeTec.UrlFilters.Enums;
using ZaldeTec.UrlFilters.Exceptions;
using ZaldeTec.UrlFilters.Grammars;
using ZaldeTec.UrlFilters.Models;
using ZaldeTec.UrlFilters.Visitors;

namespace ZaldeTec.Tests.UrlFilters;

public class UrlFilterParsingTests
{
    // FilterNode.TryParse swallows every exception, so the error paths run the visitor directly.
    private static FilterNode Visit(string input) =>
        new UrlFilterVisitor().Visit(new UrlFiltersParser(new CommonTokenStream(new UrlFiltersLexer(new AntlrInputStream(input)))).filter());

    [Fact]
    public void A_comparison_becomes_an_operation_node()
    {
        // A single comparison becomes an OperationNode holding its dataset, field and values.
        Assert.True(FilterNode.TryParse("'Sales'.[Region] eq \"North\"", out var node));

        var op = Assert.IsType<OperationNode>(node);
        Assert.Equal(UrlFilterType.Equal, op.FilterType);
        Assert.Equal("Sales", op.DataSetName);
        Assert.Equal("Region", op.Field);
        Assert.Equal(new[] { "North" }, op.Values);
    }

    [Fact]
    public void Two_comparisons_joined_by_and_become_an_and_node()
    {
        // Operators match regardless of case (EQ and eq). Comma-separated values become one list,
        // and a numeric value is kept as the string "2024".
        Assert.True(FilterNode.TryParse("'Sales'.[Region] EQ \"North\",\"South\" and 'Sales'.[Year] eq 2024", out var node));

        var and = Assert.IsType<AndNode>(node);
        Assert.Equal(2, and.Conditions.Count);
        Assert.Equal(new[] { "North", "South" }, and.Conditions[0].Values);
        Assert.Equal("Year", and.Conditions[1].Field);
        Assert.Equal(new[] { "2024" }, and.Conditions[1].Values);
    }

    [Fact]
    public void An_unknown_operation_is_rejected()
    {
        // gt is outside the supported operations and raises InvalidFilterOperationException.
        Assert.Throws<InvalidFilterOperationException>(() => Visit("'Sales'.[Year] gt 2024"));
    }

    [Fact]
    public void An_or_combination_is_rejected()
    {
        // Only and-combinations are supported, so or raises CombFilterOperationException.
        Assert.Throws<CombFilterOperationException>(() => Visit("'Sales'.[Year] eq 2023 or 'Sales'.[Year] eq 2024"));
    }

    [Fact]
    public void A_character_outside_the_language_fails_the_parse()
    {
        // '#' is not part of the language, so TryParse returns false rather than throwing.
        Assert.False(FilterNode.TryParse("'Sales'.[Year] eq 20#24", out _));
    }
}
