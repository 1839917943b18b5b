/*
 * Base visitor for the formula tree, with one virtual Visit overload per node type. The nodes
 * drive the traversal: their Access methods call visitor.Visit(this) and then recurse into their
 * parts, and the compile-time type of this selects the overload. Every default overload records
 * the node's hash in a shared set through VisitedNode, so a derived visitor overrides only the
 * types it handles. The set persists across traversals until ClearVisitedChildren empties it, and
 * derived classes query it with IsVisitedChildren.
 */
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.QueryLogs;
using MathExpression = ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;
using StringExpressions = ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;

namespace ZaldeTec.Formulas.AST.BaseASTNode;

/// <summary>
/// Базовый класс обработки дерева AST абстрактный паттерн Visitor(Посетитель)
/// </summary>
public abstract class ASTTreeVisitor : IASTTreeVisitor
{
    /// <summary>
    /// Optional; it is used only to open a trace scope around each VisitedNode call.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog>? _traceLogger;

    /// <summary>
    /// Keyed by the value of GetHashNode rather than by reference, so two nodes reporting the same
    /// hash occupy one entry.
    /// </summary>
    private readonly HashSet<ulong> _visitedChildren = new HashSet<ulong>();

    protected ASTTreeVisitor(ITraceEventsLogger<TraceEventsLog>? traceLogger = null)
    {
        _traceLogger = traceLogger;
    }

    #region utility

    /// <summary>
    /// Lets derived visitors mark nodes they have handled themselves, e.g. so they can skip them
    /// later via IsVisitedChildren.
    /// </summary>
    protected void MarkNodeAsVisited(ulong id)
    {
        _visitedChildren.Add(id);
    }

    /// <summary>
    /// Bulk form for ids gathered elsewhere; it delegates to the AddRange helper from the Core
    /// collections namespace.
    /// </summary>
    protected void MarkNodeAsVisited(IEnumerable<ulong> ids)
    {
        _visitedChildren.AddRange(ids);
    }

    /// <summary>
    /// True once the hash has been recorded by either mark method or by a default Visit overload.
    /// </summary>
    protected bool IsVisitedChildren(ulong id)
    {
        return _visitedChildren.Contains(id);
    }

    /// <summary>
    /// Needed before reusing one visitor instance on another tree, otherwise hashes from the
    /// previous walk make nodes look visited.
    /// </summary>
    protected void ClearVisitedChildren()
    {
        _visitedChildren.Clear();
    }

    private void VisitedNode(ASTNode node)
    {
        // The scope lives until the method returns, so it covers both the lookup and the insert.
        using var _ = _traceLogger.DeriveTraceEventsLogScope(nameof(VisitedNode));

        // A node seen before is left as is and a new one is added, so calling this twice for the
        // same hash leaves one entry.
        if (IsVisitedChildren(node.GetHashNode()))
            return;
        MarkNodeAsVisited(node.GetHashNode());
    }

    #endregion

    #region SimpleEntityASTNode

    /// <summary>
    /// In a default walk of an AggrGardeBexStatementASTNode, the statement's hash is recorded
    /// before this overload records the hash of each entity.
    /// </summary>
    public virtual void Visit(SimpleEntityASTNode node)
            => VisitedNode(node);

    #endregion

    #region SetEntityASTNode

    /// <summary>
    /// Reached from FilterASTNode.Access for a filter's Entity. Filters made by the position-only
    /// constructors have none, so the ?. call skips this overload.
    /// </summary>
    public virtual void Visit(SetEntityASTNode node)
        => VisitedNode(node);

    #endregion

    #region DistinctEntityASTNode

    public virtual void Visit(DistinctEntityASTNode node)
            => VisitedNode(node);

    #endregion

    #region NumberASTNode

    public virtual void Visit(NumberASTNode node)
            => VisitedNode(node);

    #endregion

    #region StringASTNode

    public virtual void Visit(StringASTNode node)
           => VisitedNode(node);

    #endregion

    #region CompareDateTimeValueAstNode

    /// <summary>
    /// The compare-value overloads share one behaviour: each only records the node and leaves value
    /// handling to derived visitors.
    /// </summary>
    public virtual void Visit(CompareDateTimeValueAstNode node)
            => VisitedNode(node);

    #endregion

    #region CompareIntValueAstNode

    public virtual void Visit(CompareIntValueAstNode node)
          => VisitedNode(node);

    #endregion

    #region CompareDoubleValueAstNode

    public virtual void Visit(CompareDoubleValueAstNode node)
          => VisitedNode(node);

    #endregion

    #region CompareVariableValueAstNode

    public virtual void Visit(CompareVariableValueAstNode node)
            => VisitedNode(node);

    #endregion

    #region CompareUnknownValueAstNode

    public virtual void Visit(CompareUnknownValueAstNode node)
            => VisitedNode(node);

    #endregion

    #region CompareOperatorAstNode

    public virtual void Visit(CompareOperatorAstNode node)
           => VisitedNode(node);

    #endregion

    #region MathOperationPrimitiveASTNode

    public virtual void Visit(MathOperationPrimitiveASTNode node)
            => VisitedNode(node);

    #endregion

    #region AmpersandOperationASTNode

    public virtual void Visit(AmpersandOperationASTNode node)
            => VisitedNode(node);

    #endregion

    #region AggregateStatementWithFuncASTNode

    /// <summary>
    /// Access calls this before Statements and Entity, so an override runs ahead of both nested
    /// visits.
    /// </summary>
    public virtual void Visit(AggregateStatementWithFuncASTNode node)
            => VisitedNode(node);

    #endregion

    #region AggregateStatementWithOperationsASTNode

    /// <summary>
    /// Followed by the visit of the wrapped operations node.
    /// </summary>
    public virtual void Visit(AggregateStatementWithOperationsASTNode node)
            => VisitedNode(node);

    #endregion

    #region EmbeddedStatementASTNode

    /// <summary>
    /// Followed by the visit of the wrapped inner node, whatever its type.
    /// </summary>
    public virtual void Visit(EmbeddedStatementASTNode node)
            => VisitedNode(node);

    #endregion

    #region FilterASTNode

    /// <summary>
    /// Both the $ filter and the one-to-one filter reach this overload, because
    /// FilterASTNode.Access passes this typed as the base class. Overrides can test the runtime
    /// type to tell them apart.
    /// </summary>
    public virtual void Visit(FilterASTNode node)
            => VisitedNode(node);

    #endregion

    #region FilterValuesAstNode

    public virtual void Visit(FilterValuesAstNode node)
            => VisitedNode(node);

    #endregion

    #region TotalASTNode

    public virtual void Visit(TotalASTNode node)
           => VisitedNode(node);

    #endregion

    #region CompareOperationAstNode

    public virtual void Visit(CompareOperationAstNode node)
            => VisitedNode(node);

    #endregion

    #region VariableExpressionASTNode

    /// <summary>
    /// The token has a default, and the base implementation ignores it; only overrides can observe
    /// it.
    /// </summary>
    public virtual void Visit(
        VariableExpressionASTNode node,
        CancellationToken cToken = new CancellationToken())
        => VisitedNode(node);

    #endregion

    #region EmbeddedIfASTNode

    public virtual void Visit(
        EmbeddedIfASTNode node)
        => VisitedNode(node);

    #endregion

    #region NotIfASTNode

    public virtual void Visit(
        NotIfASTNode node)
        => VisitedNode(node);

    #endregion

    #region AggregateStatementWithAggrGardeBexAstNode

    /// <summary>
    /// It is reached through AggregateStatementWithAggrGardeBexAstNode.Access, which then walks
    /// Children.
    /// </summary>
    public virtual void Visit(AggregateStatementWithAggrGardeBexAstNode node)
        => VisitedNode(node);

    #endregion

    #region AggrGardeBexStatementASTNode

    /// <summary>
    /// Reached directly from AggrGardeBexStatementASTNode.Access, and also when
    /// AggregateStatementWithAggrGardeBexAstNode walks its children.
    /// </summary>
    public virtual void Visit(AggrGardeBexStatementASTNode node)
        => VisitedNode(node);

    #endregion

    #region ConstantsStatementASTNode

    /// <summary>
    /// Constants have no children, so this call is the whole visit for them.
    /// </summary>
    public virtual void Visit(ConstantsStatementASTNode node)
        => VisitedNode(node);

    #endregion

    #region BoolFunctionASTNode

    /// <summary>
    /// Exactly one nested visit follows, for whichever of the entity or node the constructor set.
    /// </summary>
    public virtual void Visit(BoolFunctionASTNode node)
        => VisitedNode(node);

    #endregion

    #region OperationsASTNode

    /// <summary>
    /// Among the shown nodes, reached for the function of an AggrGardeBex statement and for the
    /// body of an operations-only aggregate statement.
    /// </summary>
    public virtual void Visit(OperationsASTNode node)
        => VisitedNode(node);

    #endregion

    #region AggregateStatements

    /// <summary>
    /// Among the shown nodes, reached through the optional Statements of the function-based and
    /// meta-entity-based aggregate statements.
    /// </summary>
    public virtual void Visit(AggregateStatementsASTNode node)
        => VisitedNode(node);

    #endregion

    #region ComplexCompareASTNode

    public virtual void Visit(ComplexCompareASTNode node)
        => VisitedNode(node);

    #endregion

    #region EntitiesAstNode

    public virtual void Visit(EntitiesASTNode node)
        => VisitedNode(node);

    #endregion

    #region ValuesAstNode

    public virtual void Visit(ValuesASTNode node)
        => VisitedNode(node);

    #endregion

    #region ArgumentsAstNode

    public virtual void Visit(ArgumentsASTNode node)
        => VisitedNode(node);

    #endregion

    #region LogicAndOperationAstNode

    /// <summary>
    /// The And and Or nodes have separate overloads, so a visitor can treat the two operators
    /// differently without inspecting the node.
    /// </summary>
    public virtual void Visit(LogicAndExpressionASTNode node)
        => VisitedNode(node);

    #endregion

    #region LogicOrOperationAstNode

    public virtual void Visit(LogicOrExpressionASTNode node)
        => VisitedNode(node);

    #endregion

    #region OperationASTNode

    public virtual void Visit(OperationASTNode node)
        => VisitedNode(node);

    #endregion

    #region AggregationFunctionASTNode

    public virtual void Visit(AggregationFunctionASTNode node)
        => VisitedNode(node);

    #endregion

    #region IfFuncASTNode

    public virtual void Visit(IfFuncASTNode node)
        => VisitedNode(node);

    #endregion

    #region IfResultAstNode

    public virtual void Visit(IfResultASTNode node)
        => VisitedNode(node);

    #endregion

    #region IfConditionAstNode

    public virtual void Visit(IfConditionASTNode node)
        => VisitedNode(node);

    #endregion

    #region UnaryNegativeOperatorAstNode

    public virtual void Visit(UnaryNegativeOperatorAstNode node)
        => VisitedNode(node);

    #endregion

    #region MathOperationExpressionASTNode

    public virtual void Visit(MathOperationExpressionASTNode node)
        => VisitedNode(node);

    #endregion

    #region MathCeilExpressionAstNode

    /// <summary>
    /// MathExpression is a using alias for the Expressions.MathExpression namespace, so these
    /// overloads take its node classes.
    /// </summary>
    public virtual void Visit(MathExpression.MathCeilExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region MathFloorExpressionAstNode

    public virtual void Visit(MathExpression.MathFloorExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region MathRoundExpressionAstNode

    public virtual void Visit(MathExpression.MathRoundExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region MathModExpressionAstNode

    public virtual void Visit(MathExpression.MathModExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region MathFabsExpressionAstNode

    public virtual void Visit(MathExpression.MathFabsExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region GetFieldSelectionExpressionAstNode

    public virtual void Visit(GetFieldSelectionExpressionAstNode node)
       => VisitedNode(node);

    #endregion

    #region GetSelectedCountExpressionAstNode

    public virtual void Visit(GetSelectedCountExpressionAstNode node)
       => VisitedNode(node);

    #endregion

    #region StringLeftExpressionAstNode

    /// <summary>
    /// StringExpressions is likewise an alias, here for the Expressions.StringExpressions
    /// namespace.
    /// </summary>
    public virtual void Visit(StringExpressions.StringLeftExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringRightExpressionAstNode

    public virtual void Visit(StringExpressions.StringRightExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringMidExpressionAstNode

    public virtual void Visit(StringExpressions.StringMidExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringLtrimExpressionAstNode

    public virtual void Visit(StringExpressions.StringLtrimExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringRtrimExpressionAstNode

    public virtual void Visit(StringExpressions.StringRtrimExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringTrimExpressionAstNode

    public virtual void Visit(StringExpressions.StringTrimExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringUpperExpressionAstNode

    public virtual void Visit(StringExpressions.StringUpperExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringLowerExpressionAstNode

    public virtual void Visit(StringExpressions.StringLowerExpressionAstNode node)
          => VisitedNode(node);

    #endregion

    #region StringCapitalizeExpressionAstNode

    public virtual void Visit(StringExpressions.StringCapitalizeExpressionAstNode node)
          => VisitedNode(node);

    #endregion

    #region StringLenExpressionAstNode

    public virtual void Visit(StringExpressions.StringLenExpressionAstNode node)
       => VisitedNode(node);

    #endregion

    #region StringReplaceExpressionAstNode

    public virtual void Visit(StringExpressions.StringReplaceExpressionAstNode node)
        => VisitedNode(node);

    #endregion

    #region StringSubfieldExpressionAstNode

    /// <summary>
    /// A new node type whose Access calls visitor.Visit(this) needs a matching overload in the
    /// visitor interface and here, unless an overload for one of its base types should handle it.
    /// </summary>
    public virtual void Visit(StringExpressions.StringSubfieldExpressionAstNode node)
      => VisitedNode(node);

    #endregion
}
