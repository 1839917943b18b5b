/*
 * Provides a base visitor with one virtual Visit overload per AST node class, each defaulting to
 * recording the node's hash in a set of visited nodes. The statement nodes call Visit(this) in
 * Access before walking their children, so the compiler picks the overload matching the node's own
 * class. A derived visitor overrides only the overloads it cares about. The visited set is shared
 * by all calls on one visitor instance and lasts until ClearVisitedChildren is called, so reusing
 * an instance for a second tree keeps the first tree's entries.
 */
using System.Collections.Generic;
using System.Threading;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression.Interface;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;

namespace ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;

public abstract class ASTTreeVisitor : IASTTreeVisitor
{
    /// <summary>
    /// Optional. It is used only to open a trace scope each time a node is recorded.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;
    /// <summary>
    /// Keyed by the value from GetHashNode, so two distinct nodes with the same hash share one
    /// entry. A node counts as visited once any node with its hash has been recorded.
    /// </summary>
    private readonly HashSet<ulong> _visitedChildren = [];

    /// <summary>
    /// The constructor is protected, so only derived visitors can be created. The logger defaults
    /// to null when omitted.
    /// </summary>
    protected ASTTreeVisitor(ITraceEventsLogger<TraceEventsLog>? traceLogger = null) => _traceLogger = traceLogger;


    /// <summary>
    /// These helpers let derived visitors mark hashes, including in bulk, or test them before doing
    /// work on a node.
    /// </summary>
    protected void MarkNodeAsVisited(ulong id) => _visitedChildren.Add(id);
    protected void MarkNodeAsVisited(IEnumerable<ulong> ids) => _visitedChildren.AddRange(ids);
    protected bool IsVisitedChildren(ulong id) => _visitedChildren.Contains(id);
    /// <summary>
    /// Empties the set. Call it before reusing the instance if earlier nodes should not count as
    /// visited.
    /// </summary>
    protected void   ClearVisitedChildren()    => _visitedChildren.Clear();

    /// <summary>
    /// Opens a trace scope, then adds the node's hash unless it is already present. Since a set
    /// ignores duplicates anyway, the net effect is that each hash is stored once.
    /// </summary>
    void VisitedNode(ASTNode node)
    {
        using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(VisitedNode));
        if (IsVisitedChildren(node.GetHashNode()))
        {
            return;
        }

        MarkNodeAsVisited(node.GetHashNode());
    }


    /// <summary>
    /// Every default overload forwards to VisitedNode, so a derived visitor that overrides one
    /// without calling base leaves nodes of that class unrecorded.
    /// </summary>
    public virtual void Visit(SimpleEntityASTNode node) => VisitedNode(node);

    public virtual void Visit(SetEntityASTNode node) => VisitedNode(node);

    public virtual void Visit(DistinctEntityASTNode node) => VisitedNode(node);

    public virtual void Visit(NumberASTNode node) => VisitedNode(node);

    public virtual void Visit(StringASTNode node) => VisitedNode(node);

    public virtual void Visit(CompareDateTimeValueAstNode node) => VisitedNode(node);

    public virtual void Visit(CompareIntValueAstNode node) => VisitedNode(node);

    public virtual void Visit(CompareDoubleValueAstNode node) => VisitedNode(node);

    public virtual void Visit(CompareVariableValueAstNode node) => VisitedNode(node);

    public virtual void Visit(CompareUnknownValueAstNode node) => VisitedNode(node);

    public virtual void Visit(CompareOperatorAstNode node) => VisitedNode(node);

    public virtual void Visit(MathOperationPrimitiveASTNode node) => VisitedNode(node);

    public virtual void Visit(AmpersandOperationASTNode node) => VisitedNode(node);

    /// <summary>
    /// These are the overloads the statement nodes reach from their Access methods. Each is called
    /// before that node's children are visited, giving a pre-order walk.
    /// </summary>
    public virtual void Visit(AggregateStatementWithFuncASTNode node) => VisitedNode(node);

    public virtual void Visit(AggregateStatementWithOperationsASTNode node) => VisitedNode(node);

    public virtual void Visit(EmbeddedStatementASTNode node) => VisitedNode(node);
    /// <summary>
    /// There is no separate overload for DollarFilterASTNode, so a call with a value of that static
    /// type resolves to this FilterASTNode overload.
    /// </summary>
    public virtual void Visit(FilterASTNode node) => VisitedNode(node);

    public virtual void Visit(FilterValuesAstNode node) => VisitedNode(node);

    public virtual void Visit(TotalASTNode node) => VisitedNode(node);

    public virtual void Visit(CompareOperationAstNode node) => VisitedNode(node);

    /// <summary>
    /// The default ignores the cancellation token. It only matters to overrides that use it.
    /// </summary>
    public virtual void Visit(VariableConstantExpressionASTNode node, CancellationToken cToken = default) =>
        VisitedNode(node);

    public virtual void Visit(VariableTextExpressionASTNode node) => VisitedNode(node);

    public virtual void Visit(EmbeddedIfASTNode node) => VisitedNode(node);
    public virtual void Visit(NotIfASTNode node)      => VisitedNode(node);

    /// <summary>
    /// This overload and the AggrGardeBexStatementASTNode one below are what the two aggregate
    /// nodes' Access methods call for themselves. Their children then go to their own overloads.
    /// </summary>
    public virtual void Visit(AggregateStatementWithAggrGardeBexAstNode node) => VisitedNode(node);

    public virtual void Visit(AggrGardeBexStatementASTNode node) => VisitedNode(node);

    /// <summary>
    /// ConstantsStatementASTNode has no children, so after this call its Access does nothing more.
    /// </summary>
    public virtual void Visit(ConstantsStatementASTNode node) => VisitedNode(node);

    public virtual void Visit(BoolFunctionASTNode node) => VisitedNode(node);

    public virtual void Visit(OperationsASTNode node) => VisitedNode(node);

    public virtual void Visit(AggregateStatementsASTNode node) => VisitedNode(node);

    public virtual void Visit(ComplexCompareASTNode node) => VisitedNode(node);

    public virtual void Visit(EntitiesASTNode node) => VisitedNode(node);

    public virtual void Visit(ValuesASTNode node) => VisitedNode(node);

    public virtual void Visit(ArgumentsASTNode node) => VisitedNode(node);

    public virtual void Visit(LogicAndExpressionASTNode node) => VisitedNode(node);

    public virtual void Visit(LogicOrExpressionASTNode node) => VisitedNode(node);

    public virtual void Visit(OperationASTNode node) => VisitedNode(node);

    public virtual void Visit(AggregationFunctionASTNode node) => VisitedNode(node);

    public virtual void Visit(IfFuncASTNode node) => VisitedNode(node);

    public virtual void Visit(IfResultASTNode node) => VisitedNode(node);

    public virtual void Visit(IfConditionASTNode node) => VisitedNode(node);

    public virtual void Visit(UnaryNegativeOperatorAstNode node) => VisitedNode(node);

    public virtual void Visit(MathOperationExpressionASTNode node) => VisitedNode(node);

    public virtual void Visit(MathCeilExpressionAstNode node)  => VisitedNode(node);
    public virtual void Visit(MathFloorExpressionAstNode node) => VisitedNode(node);
    public virtual void Visit(MathRoundExpressionAstNode node) => VisitedNode(node);
    public virtual void Visit(MathModExpressionAstNode node)   => VisitedNode(node);
    public virtual void Visit(MathFabsExpressionAstNode node)  => VisitedNode(node);

    public virtual void Visit(GetFieldSelectionExpressionAstNode node) => VisitedNode(node);

    public virtual void Visit(GetSelectedCountExpressionAstNode node) => VisitedNode(node);

    public virtual void Visit(StringLeftExpressionAstNode node)       => VisitedNode(node);
    public virtual void Visit(StringRightExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(StringMidExpressionAstNode node)        => VisitedNode(node);
    public virtual void Visit(StringLtrimExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(StringRtrimExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(StringTrimExpressionAstNode node)       => VisitedNode(node);
    public virtual void Visit(StringUpperExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(StringLowerExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(StringCapitalizeExpressionAstNode node) => VisitedNode(node);
    public virtual void Visit(StringLenExpressionAstNode node)        => VisitedNode(node);
    public virtual void Visit(StringReplaceExpressionAstNode node)    => VisitedNode(node);
    public virtual void Visit(StringSubfieldExpressionAstNode node)   => VisitedNode(node);

    /// <summary>
    /// The date function overloads below do nothing beyond recording by default. Any date-specific
    /// handling lives in overrides.
    /// </summary>
    public virtual void Visit(DateExpressionAstNode node)           => VisitedNode(node);
    public virtual void Visit(TodayExpressionAstNode node)          => VisitedNode(node);
    public virtual void Visit(AddMonthsExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(AddYearsExpressionAstNode node)       => VisitedNode(node);
    public virtual void Visit(IntervalExpressionAstNode node)       => VisitedNode(node);
    public virtual void Visit(MakeDateExpressionAstNode node)       => VisitedNode(node);
    public virtual void Visit(QuarterStartExpressionAstNode node)   => VisitedNode(node);
    public virtual void Visit(QuarterEndExpressionAstNode node)     => VisitedNode(node);
    public virtual void Visit(YearStartExpressionAstNode node)      => VisitedNode(node);
    public virtual void Visit(YearEndExpressionAstNode node)        => VisitedNode(node);
    public virtual void Visit(MonthStartExpressionAstNode node)     => VisitedNode(node);
    public virtual void Visit(MonthEndExpressionAstNode node)       => VisitedNode(node);
    public virtual void Visit(NowExpressionAstNode node)            => VisitedNode(node);
    /// <summary>
    /// Declared after the date group but takes the concat aggregation node. Like the rest, it only
    /// records the hash by default.
    /// </summary>
    public virtual void Visit(ConcatAggregationFunctionASTNode node) => VisitedNode(node);
}
