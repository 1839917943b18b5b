/*
 * Represents an aggregate function call in a formula tree. It holds a function name, the aggregate
 * statement the function applies to, and the formula text. The statement is the single child and
 * is visited right after this node. A match checks the name, the formula and the statement, but
 * this node's own hash covers only the expression kind and the function name.
 */
using System.Diagnostics.CodeAnalysis;
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.BaseASTNode;
using System.IO.Hashing;
using System.Text;

namespace ZaldeTec.Formulas.AST.ASTNodes.Expressions;

public sealed class AggregationFunctionASTNode: ExpressionASTNode
{
    public AggregationFunctionASTNode(string aggregateFunction, AggregateStatementASTNode statement,
        string formula, int startPositionSymbol)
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
    {
        return TypeVisitor.GetASTNodeType(this);
    }
    
    #region Visitor

    public override void Access([NotNull] IASTTreeVisitor visitor)
    {
        visitor.Visit(this);

        Statement?.Access(visitor);
    }

    #endregion
    
    protected override ulong HashFields()
    {
        // Mixes the kind hash from ExpressionASTNode with the xxHash3 of the UTF-8 function name.
        // Formula and Statement are not part of this value.
        return MixHash(base.HashFields(), XxHash3.HashToUInt64(Encoding.UTF8.GetBytes(AggregateFunction)));
    }

    public override int CompareTo(IASTNode other)
    {
        if (other is AggregationFunctionASTNode aggregationFunctionASTNode)
        {
            // Returns 1 only when three things hold: the names match ignoring case under the
            // current culture, the formula texts are equal, and the statements report
            // IASTNode.MatchNode. For example, "Sum" and "SUM" with everything else equal give 1,
            // and any difference gives 0.
            return (!string.Equals(aggregationFunctionASTNode.AggregateFunction, AggregateFunction,StringComparison.CurrentCultureIgnoreCase) 
                    || !string.Equals(aggregationFunctionASTNode.Formula, Formula,StringComparison.CurrentCulture) ||
                     Statement.CompareTo(aggregationFunctionASTNode.Statement) != IASTNode.MatchNode)
                ? 0 : 1;
        }

        return 0;
    }
}
