/*
 * Turns formula strings into node trees through FormulaGenerator.GetTree and asserts on the node
 * types found there. Tree builds a generator around a localizer that returns keys unchanged. Nodes
 * flattens a tree depth-first, and Inner strips one OperationASTNode wrapper so a test sees the
 * expression the wrapper holds. The cases cover aggregates with set filters, If with a comparison,
 * date and string functions, operator precedence, comparison typing and syntax errors.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Generators;

namespace ZaldeTec.Tests.Formulas;

/// <summary>
/// Parses formulas with the rebuilt grammar and builds their node trees through FormulaGenerator.GetTree.
/// </summary>
public class FormulaGeneratorTests
{
    /// <summary>
    /// Returns each key as its own value, so any message the generator localizes is just its key,
    /// and there are no strings to enumerate.
    /// </summary>
    private sealed class KeyLocalizer : IStringLocalizer
    {
        public LocalizedString this[string name] => new(name, name);
        public LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    /// <summary>
    /// The two nulls fill constructor dependencies the tests never reach, since they call only
    /// GetTree.
    /// </summary>
    private static IASTNode Tree(string formula) =>
        new FormulaGenerator(new KeyLocalizer(), null, null,
                new TraceEventsLogger(NullLogger<TraceEventsLogger>.Instance,
                    new TraceEventsLogger.TraceEventsLoggerOptions { RequestId = "test" }))
            .GetTree(formula);

    /// <summary>
    /// Pre-order walk: the node itself first, then each non-null child's subtree in turn. A null
    /// Children collection counts as empty.
    /// </summary>
    private static IEnumerable<IASTNode> Nodes(IASTNode node) =>
        new[] { node }.Concat((node.Children ?? []).Where(c => c != null).SelectMany(Nodes));

    /// <summary>
    /// Unwraps only one level. A node that is not an OperationASTNode is returned as it is.
    /// </summary>
    private static IASTNode Inner(IASTNode node) => node is OperationASTNode operation ? operation.Operation : node;

    [Fact]
    public void GetTree_AggregateWithSetFilter()
    {
        // The set filter's values appear as two StringASTNodes in source order, and the aggregated
        // field is the one SimpleEntityASTNode, given as a (table, column) pair.
        var nodes = Nodes(Tree("Sum({1<'Sales'[Region]={'North','South'}>} 'Sales'[Amount])")).ToList();

        Assert.Equal("Sum", nodes.OfType<AggregationFunctionASTNode>().Single().AggregateFunction);
        Assert.Single(nodes.OfType<OneFilterASTNode>());
        Assert.Equal(["North", "South"], nodes.OfType<StringASTNode>().Select(s => s.Value));
        Assert.Equal(("Sales", "Amount"), nodes.OfType<SimpleEntityASTNode>().Single().Value);
    }

    [Fact]
    public void GetTree_OperationsAggregateKeepsItsSetFilter()
    {
        // The product inside Sum turns the aggregate into AggregateStatementWithOperationsASTNode.
        // The test checks that the filter survives in its Statements subtree.
        var aggregate = Nodes(Tree("Sum({1<'Sales'[Region]={'North'}>} 'Sales'[Amount] * 'Sales'[Price])"))
            .OfType<AggregateStatementWithOperationsASTNode>().Single();

        Assert.NotNull(aggregate.Statements);
        Assert.Single(Nodes(aggregate.Statements!).OfType<OneFilterASTNode>());
    }

    [Fact]
    public void GetTree_IfWithCompareAndElse()
    {
        var ifNode = Assert.IsType<IfFuncASTNode>(Inner(Tree("If('Sales'[Amount] > 100, 'big', 'small')")));
        var nodes = Nodes(ifNode).ToList();

        Assert.Single(nodes.OfType<CompareOperationAstNode>());
        // Two result nodes: one for 'big' and one for the else branch 'small'.
        Assert.Equal(2, nodes.OfType<IfResultASTNode>().Count());
    }

    [Fact]
    public void GetTree_DateFunction()
    {
        var addMonths = Assert.IsType<AddMonthsExpressionAstNode>(Inner(Tree("AddMonths(Today(), 3)")));

        Assert.IsType<TodayExpressionAstNode>(Inner(addMonths.StartDate));
        // Function arguments are wrapped as well, so Inner is applied to each one before checking
        // its type.
        Assert.Equal(3, Assert.IsType<NumberASTNode>(Inner(addMonths.Add)).Value);
    }

    [Fact]
    public void GetTree_StringFunctionWithOptionalArgumentLeftOut()
    {
        var mid = Assert.IsType<StringMidExpressionAstNode>(Inner(Tree("Mid('abcdef', 2)")));

        Assert.Equal("abcdef", Assert.IsType<StringASTNode>(Inner(mid.Text)).Value);
        // Leaving out Mid's third argument leaves Count null rather than giving it a default node.
        Assert.Null(mid.Count);
    }

    [Fact]
    public void GetTree_MultiplicationBindsTighterThanAddition()
    {
        // The root is +, and its right operand is the * node. That means 3 * 4 is grouped before
        // the addition.
        var sum = Assert.IsType<MathOperationExpressionASTNode>(Inner(Tree("2 + 3 * 4")));

        Assert.Equal("+", sum.MathOperation);
        Assert.Equal("*", Assert.IsType<MathOperationExpressionASTNode>(Inner(sum.RightAstNode)).MathOperation);
    }

    /// <summary>
    /// Comparing two numbers yields Bool, while comparing a string with a number makes the
    /// comparison node Invalid.
    /// </summary>
    [Theory]
    [InlineData("If(1 < 2, 'a', 'b')", ASTNodeType.Bool)]
    [InlineData("If('x' < 2, 'a', 'b')", ASTNodeType.Invalid)]
    public void CompareType_NumbersOrderButStringAndNumberDoNot(string formula, ASTNodeType expected)
        => Assert.Equal(expected, Nodes(Tree(formula)).OfType<CompareOperationAstNode>().Single().GetASTNodeType());

    /// <summary>
    /// The missing closing parenthesis must surface as FormulaSyntaxException.
    /// </summary>
    [Fact]
    public void GetTree_SyntaxErrorThrowsFormulaSyntaxException()
        => Assert.Throws<FormulaSyntaxException>(() => Tree("Sum('Sales'[Amount]"));
}
