/*
 * Translates formula tree nodes for modulo, absolute value, string concatenation, embedded
 * statements, logical AND/OR/NOT, grouping and constants into a flat list of expression property
 * tokens. Each Visit opens a trace scope and returns early when the guard reports the node as
 * already handled. Otherwise it appends opening tokens to the shared _propertiesList and recurses
 * into children through Access(this), so their tokens land between this node's tokens. It then
 * appends closing tokens and marks the node visited, so token order in the list follows the order
 * of these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed partial class OldFormulaVisitor : ASTTreeVisitor
    {
        /// <summary>
        /// Emits IF (CAST(left) &lt;&gt; left OR CAST(right) &lt;&gt; right OR right &lt;= 0) THEN
        /// NULL ELSE ((left % right) + right) % right END, with both casts to long. A non-integral
        /// operand or a divisor at or below zero yields NULL. The double modulo keeps results for a
        /// positive divisor non-negative: left -7, right 3 gives -7 % 3 = -1, then -1 + 3 = 2, then
        /// 2 % 3 = 2.
        /// </summary>
        public override void Visit(MathModExpressionAstNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(MathModExpressionAstNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            // Both operands go through the shared math type check before any token is written.
            CheckTypeParametersMathExpression(new List<IASTNode>
            {
                node.LeftAstNode,
                node.RightAstNode
            });
            _propertiesList.Add(new StartIfExpressionProperties(node.Level));
            _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
            // The count is taken after the cast start token, so the slice below holds only the
            // left subtree's own tokens, without the cast wrapper.
            var count = _propertiesList.Count;
            node.LeftAstNode.Access(this);
            // The left operand's tokens are copied once here and replayed where it appears again,
            // instead of visiting the subtree a second time.
            var startParentIfList =
                _propertiesList.Skip(count).ToList();
            _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "<>"));
            // Replays the raw left operand so the cast result is compared against the uncast
            // value.
            _propertiesList.AddRange(startParentIfList);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " OR "));
            _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
            var countRight = _propertiesList.Count;
            node.RightAstNode.Access(this);
            // Same capture for the divisor, which is replayed four more times below.
            var startParentRightIfList =
                _propertiesList.Skip(countRight).ToList();
            _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "<>"));
            _propertiesList.AddRange(startParentRightIfList);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " OR "));
            // Third condition: the divisor must be positive, so zero and negative divisors go to
            // the NULL branch.
            _propertiesList.AddRange(startParentRightIfList);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "<="));
            _propertiesList.Add(new NumberExpressionProperties(node.Level, "0"));
            _propertiesList.Add(new ThenIfExpressionProperties(node.Level));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "NULL"));
            // The else branch opens here and needs no extra text of its own.
            _propertiesList.Add(new ElseIfExpressionProperties(node.Level, string.Empty));
            // Two opening parentheses: the inner pair wraps the first remainder, the outer pair
            // wraps that remainder plus the divisor.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            _propertiesList.AddRange(startParentIfList);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "%"));
            _propertiesList.AddRange(startParentRightIfList);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "+"));
            _propertiesList.AddRange(startParentRightIfList);
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "%"));
            _propertiesList.AddRange(startParentRightIfList);
            _propertiesList.Add(new EndIfExpressionProperties(node.Level));
            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Wraps the single operand in an absolute-value start token and a generic math end token,
        /// after checking the operand's type.
        /// </summary>
        public override void Visit(MathFabsExpressionAstNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(MathFabsExpressionAstNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            CheckTypeParametersMathExpression(new List<IASTNode>
            {
                node.Value
            });
            _propertiesList.Add(new StartAbsMathExpressionProperties(node.Level));
            node.Value.Access(this);
            _propertiesList.Add(new EndMathExpressionProperties(node.Level));
            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Builds a concatenation of two operands, each wrapped in a coalesce call. Any operand
        /// whose node type is not String is also wrapped in a to-string call, so for example a
        /// number and a text value are both concatenated as text.
        /// </summary>
        public override void Visit(AmpersandOperationASTNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(AmpersandOperationASTNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            _propertiesList.Add(new StartCoalesceFunctionExpressionProperties(node.Level));
            if (node.LeftAstNode.GetASTNodeType() != ASTNodeType.String)
            {
                _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
                node.LeftAstNode.Access(this);
                _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
            }
            else
            {
                node.LeftAstNode.Access(this);
            }
            // The coalesce end is given null as its extra argument on both sides.
            _propertiesList.Add(new EndCoalesceFunctionExpressionProperties(node.Level, null));
            _propertiesList.Add(new ConcatExpressionProperties(node.Level));
            _propertiesList.Add(new StartCoalesceFunctionExpressionProperties(node.Level));
            if (node.RightAstNode.GetASTNodeType() != ASTNodeType.String)
            {
                _propertiesList.Add(new StartToStringFunctionExpressionProperties(node.Level));
                node.RightAstNode.Access(this);
                _propertiesList.Add(new EndToStringFunctionExpressionProperties(node.Level));
            }
            else
            {
                node.RightAstNode.Access(this);
            }
            _propertiesList.Add(new EndCoalesceFunctionExpressionProperties(node.Level, null));
            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Only operation and operations nodes are emitted, inside parentheses that keep their
        /// precedence. Any other embedded statement adds no tokens here, yet the node is still
        /// marked visited.
        /// </summary>
        public override void Visit(EmbeddedStatementASTNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(EmbeddedStatementASTNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            if(node.EmbeddedStatement is OperationsASTNode or OperationASTNode)
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
                // Both cases just dispatch to the child; the switch selects the overload for the
                // concrete node type.
                switch (node.EmbeddedStatement)
                {
                    case OperationsASTNode operationsAstNode:
                        operationsAstNode.Access(this);
                        break;
                    case OperationASTNode operationAstNode:
                        operationAstNode.Access(this);
                        break;
                }

                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
            }
            
            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Writes each argument and puts an AND token after every argument not equal to the last
        /// one, so three arguments a, b, c give a AND b AND c. With no arguments nothing is
        /// written, but the node is still marked visited.
        /// </summary>
        public override void Visit(LogicAndExpressionASTNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(LogicAndExpressionASTNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            if (node?.Arguments?.Items?.Count > 0)
            {
                var lastAstNode = node.Arguments.Items.Last();
                foreach (var astNode in node.Arguments.Items)
                {
                    astNode.Access(this);
                    // The comparison uses Equals against the last item, not the loop position.
                    if (!lastAstNode.Equals(astNode))
                    {
                        _propertiesList.Add(new LogicAndExpressionProperties(node.Level));
                    }
                }
            }
           
            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Groups all arguments inside one pair of parentheses without adding separators. Any
        /// joining operators come from the child nodes themselves.
        /// </summary>
        public override void Visit(EmbeddedIfASTNode node)
        {
            if (IsVisitedChildren(node.GetHashNode())) return;
            if (node?.Arguments.Items.Count > 0)
            {
                // The parentheses are written only when there is at least one argument, so an
                // empty group produces no tokens.
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));

                foreach (var astNode in node?.Arguments.Items)
                {
                    astNode.Access(this);
                }
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
            }

            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Emits NOT followed by the arguments in parentheses. The whole argument sequence is
        /// negated as one group, and no separators are added between arguments.
        /// </summary>
        public override void Visit(NotIfASTNode node)
        {
            if (IsVisitedChildren(node.GetHashNode())) return;
            if (node?.Arguments.Items.Count > 0)
            {
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, " NOT "));
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));

                foreach (var astNode in node?.Arguments.Items)
                {
                    astNode.Access(this);
                }
                _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));
            }

            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Constants are emitted only when the helper finds no FilterValuesAstNode parent; inside
        /// filter values this visit adds nothing.
        /// </summary>
        public override void Visit(ConstantsStatementASTNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(ConstantsStatementASTNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            if (!ASTNodeTreeHelper.IsParentType(node, typeof(FilterValuesAstNode)))
            {
                // Null, False and True each map to their own constant token. Any other constant
                // kind falls through all three checks and produces no token.
                if (node.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.Null)
                {
                    _propertiesList.Add(new NullConstantsExpressionProperties(node.Level));
                }
                if (node.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.False)
                {
                    _propertiesList.Add(new FalseConstantsExpressionProperties(node.Level));
                }
                if (node.TypeConstants == ConstantsStatementASTNode.TypeConstantsASTNode.True)
                {
                    _propertiesList.Add(new TrueConstantsExpressionProperties(node.Level));
                }
            }
           
            MarkNodeAsVisited(node.GetHashNode());
        }

        /// <summary>
        /// Mirrors the AND visit with OR separators: an OR token follows each argument not equal to
        /// the last one, so x, y gives x OR y, and a single argument gets no separator.
        /// </summary>
        public override void Visit(LogicOrExpressionASTNode node)
        {
            using var scope = _traceLogger.DeriveTraceEventsLogScope(nameof(Visit) + " " + nameof(LogicOrExpressionASTNode));
            if (IsVisitedChildren(node.GetHashNode())) return;
            if (node?.Arguments?.Items?.Count > 0)
            {
                var lastAstNode = node.Arguments.Items.Last();
                foreach (var astNode in node.Arguments.Items)
                {
                    astNode.Access(this);
                    if (!lastAstNode.Equals(astNode))
                    {
                        _propertiesList.Add(new LogicOrExpressionProperties(node.Level));
                    }
                }
            }

            MarkNodeAsVisited(node.GetHashNode());
        }
    }
}
