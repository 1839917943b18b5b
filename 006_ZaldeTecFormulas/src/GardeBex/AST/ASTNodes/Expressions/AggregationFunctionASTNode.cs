/*
 * Represents a call to a named aggregate function over a single aggregate statement, and keeps the
 * formula text beside the function name. The constructor registers the statement as the node's
 * only child. Traversal visits this node first and then the statement. The hash adds only the
 * function name to the expression-type hash. Coincidence also checks the formula text and compares
 * the statement recursively.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Hashing;
using System.Text;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

namespace ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;

public sealed class AggregationFunctionASTNode : ExpressionASTNode
{
    public AggregationFunctionASTNode(string aggregateFunction, AggregateStatementASTNode statement, string formula,
        int startPositionSymbol)
        : base(ExpressionASTNodeEnum.AggregateFunction, startPositionSymbol)
    {
        AggregateFunction = aggregateFunction;
        Statement = statement;
        Formula = formula;
        AddChild(Statement);
    }

    public string AggregateFunction { get; }
    public AggregateStatementASTNode Statement { get; }
    public string Formula { get; }

    public override ASTNodeType GetASTNodeType()
        => TypeVisitor.GetASTNodeType(this);

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);
        Statement?.Access(visitor);
    }
    
    protected override ulong HashFields()
    {
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(AggregateFunction)));
    }

    /// <summary>
    /// Returns 1 only when three checks pass: the names match ignoring case under the current
    /// culture, the formulas match exactly under the current culture, and the statements coincide.
    /// For example, "sum" and "SUM" with equal formulas and statements give 1. The same names with
    /// different formulas give 0.
    /// </summary>
    public override int CompareTo(IASTNode? other) =>
        other is AggregationFunctionASTNode otherClass &&
        string.Equals(otherClass.AggregateFunction, AggregateFunction, StringComparison.CurrentCultureIgnoreCase) &&
        string.Equals(otherClass.Formula, Formula, StringComparison.CurrentCulture) &&
        Statement.CompareTo(otherClass.Statement) == 1
            ? 1
            : 0;
}
