/*
 * Turns math AST nodes into an ordered flat list of expression property records in
 * _propertiesList. Each child is visited through Access(this), so the child's entries land exactly
 * between the markers this code writes around it. Binary operations emit left operand, operator,
 * right operand; division wraps the divisor in start and end division markers; plus or minus under
 * a date expression wraps a numeric operand that sits beside a date operand in to-date or
 * to-datetime markers. Ceil, floor and round nodes first require Int or Void operands, then emit
 * ((value - offset) / step) * step + offset, appending the recorded step and offset entries a
 * second time. Each visit returns early for an already visited node hash and marks its node
 * visited once it has emitted its entries.
 */
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.DateExpression;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
    /// <summary>
    /// Emits one operation in infix order, with extra wrapping for date arithmetic and for
    /// division; the choice of path depends on the parent node type and the operator string.
    /// </summary>
    public override void Visit(MathOperationExpressionASTNode node)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Visit MathOperationExpressionASTNode"))
        {
            // Returns without emitting anything when this node's hash is already recorded as
            // visited, so the same node never adds its entries twice.
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // An operation whose own result type is Unknown becomes a single null placeholder. Its
            // children's hash is also marked visited, so the children are never emitted later on
            // their own.
            if (node.GetASTNodeType() == ASTNodeType.Unknown)
            {
                _propertiesList.Add(new NullExpressionProperties(node.Level));

                MarkNodeAsVisited(node.GetChildrenNodeHash());

                MarkNodeAsVisited(node.GetHashNode());

                return;
            }

            // Applies only when the parent is a DateExpressionAstNode and the operator is "+" or
            // "-". The "or" pattern binds to the operator test before && is applied.
            var isDateModificationExpression =
                node.IsParentType(typeof(DateExpressionAstNode)) && node.MathOperation is "+" or "-";

            if (isDateModificationExpression)
            {
                var leftNodeType  = node.LeftAstNode.GetASTNodeType();
                var rightNodeType = node.RightAstNode.GetASTNodeType();

                // Numeric means Int, Double or Void here, unlike the ceil, floor and round check,
                // which rejects Double.
                var isLeftNodeTypeCorrect  = leftNodeType is ASTNodeType.Int or ASTNodeType.Double or ASTNodeType.Void;
                var isRightNodeTypeCorrect = rightNodeType is ASTNodeType.Int or ASTNodeType.Double or ASTNodeType.Void;
                
                var isLeftNodeTypeDate  = leftNodeType  is ASTNodeType.DateTime or ASTNodeType.Date or ASTNodeType.Time;
                var isRightNodeTypeDate = rightNodeType is ASTNodeType.DateTime or ASTNodeType.Date or ASTNodeType.Time;

                // A numeric operand is wrapped only when the other side is a date type. For 3 +
                // someDate the left 3 is Int and the right is DateTime, so the left side gets the
                // markers and the right side gets none.
                var isLeftNodeToDate  = isLeftNodeTypeCorrect && isRightNodeTypeDate;
                var isRightNodeToDate = isRightNodeTypeCorrect && isLeftNodeTypeDate;

                // The marker kind follows the operation's own result type, not the operand's. Date
                // and Time results both get the Date markers.
                var isNodeTypeDateTime = node.GetASTNodeType() == ASTNodeType.DateTime;

                if (isLeftNodeToDate)
                {
                    if (isNodeTypeDateTime)
                    {
                        _propertiesList.Add(new StartToDateTimeExpressionProperties());
                    }
                    else
                    {
                        _propertiesList.Add(new StartToDateExpressionProperties());
                    }
                }

                // The left operand is always visited; the flags only decide whether markers
                // surround its entries.
                node.LeftAstNode.Access(this);

                if (isLeftNodeToDate)
                {
                    if (isNodeTypeDateTime)
                    {
                        _propertiesList.Add(new EndToDateTimeExpressionProperties());
                    }
                    else
                    {
                        _propertiesList.Add(new EndToDateExpressionProperties());
                    }
                }

                // The operator sits between the two operands whether or not either side was
                // wrapped.
                _propertiesList.Add(new MathOperationExpressionProperties(node.Level, node.MathOperation));

                if (isRightNodeToDate)
                {
                    if (isNodeTypeDateTime)
                    {
                        _propertiesList.Add(new StartToDateTimeExpressionProperties());
                    }
                    else
                    {
                        _propertiesList.Add(new StartToDateExpressionProperties());
                    }
                }

                // Mirrors the left side: start marker, operand entries, then end marker for a
                // numeric right operand next to a date left operand.
                node.RightAstNode.Access(this);

                if (isRightNodeToDate)
                {
                    if (isNodeTypeDateTime)
                    {
                        _propertiesList.Add(new EndToDateTimeExpressionProperties());
                    }
                    else
                    {
                        _propertiesList.Add(new EndToDateExpressionProperties());
                    }
                }
            }
            else if (node.MathOperation is "/")
            {
                // Левая часть, просто уходим в обертку
                node.LeftAstNode.Access(this);

                // Only the divisor is bracketed; the dividend's entries come before the start
                // marker.
                _propertiesList.Add(new StartDivisionExpressionProperties(node.Level));

                // The list size before and after the divisor's visit marks its slice. If 4 entries
                // exist and the divisor adds 2, Skip(4).Take(2) yields exactly those 2.
                var countFrom = _propertiesList.Count;

                node.RightAstNode.Access(this);

                var countTo = _propertiesList.Count;

                // The end marker gets a new list holding the divisor's own entries, which remain
                // in _propertiesList as well.
                _propertiesList.Add(new EndDivisionExpressionProperties(node.Level, _propertiesList.Skip(countFrom).Take(countTo - countFrom).ToList()));
            }
            else
            {
                // Every other operator is emitted as left operand, operator, right operand with no
                // extra markers.
                node.LeftAstNode.Access(this);

                _propertiesList.Add(new MathOperationExpressionProperties(node.Level, node.MathOperation));

                node.RightAstNode.Access(this);
            }

            // Marking happens after both children are emitted; the Unknown path marks earlier and
            // returns.
            MarkNodeAsVisited(node.GetHashNode());
        }
    }

    /// <summary>
    /// Throws at the first node whose type is neither Int nor Void, reporting that node's start
    /// position. An empty list passes.
    /// </summary>
    private void CheckTypeParametersMathExpression(List<IASTNode> nodes)
    {
        var nodesWrongType = nodes.Where(astNode => astNode.GetASTNodeType() is not ASTNodeType.Int and not ASTNodeType.Void).ToList();

        if (nodesWrongType is { Count: > 0 })
        {
            throw new InvalidTypeGardeBexException(nodesWrongType.First().StartPositionSymbol, "Неверный тип данных");
        }
    }

    public override void Visit(MathCeilExpressionAstNode node)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Visit MathCeilExpressionAstNode"))
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // Validation runs before anything is appended, so a type error leaves _propertiesList
            // untouched by this node.
            CheckTypeParametersMathExpression(new List<IASTNode>
                                              {
                                                  node.Value,
                                                  node.Step,
                                                  node.Offset
                                              });

            // This outer parenthesis is closed by the last entry of the method and encloses the
            // whole ceil, multiply and add.
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            _propertiesList.Add(new StartCeilMathExpressionProperties(node.Level));

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            node.Value.Access(this);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "-"));
            // Only the offset's entries follow this index when they are taken, because the closing
            // parenthesis is appended afterwards. Skip without Take is enough here.
            var countFrom = _propertiesList.Count;
            node.Offset.Access(this);
            var propertiesListOffset = _propertiesList.Skip(countFrom).ToList();

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

            _propertiesList.Add(new StartDivisionExpressionProperties(node.Level));
            // The step's entries are captured both for the division marker and for the
            // multiply-back below.
            var countFromStep = _propertiesList.Count;
            node.Step.Access(this);
            var propertiesListStep = _propertiesList.Skip(countFromStep).ToList();
            _propertiesList.Add(new EndDivisionExpressionProperties(node.Level, propertiesListStep));
            _propertiesList.Add(new EndMathExpressionProperties(node.Level));
            // The multiply and plus signs use the plain string record, while the parentheses and
            // the minus use the special-characters record.
            _propertiesList.Add(new StringExpressionProperties(node.Level, "*"));

            // The same step property objects are appended again, so step appears twice: once as
            // divisor, once as multiplier.
            _propertiesList.AddRange(propertiesListStep);

            _propertiesList.Add(new StringExpressionProperties(node.Level, "+"));

            // Adding the offset back undoes the subtraction before the division, so results stay
            // aligned to offset plus a multiple of step.
            _propertiesList.AddRange(propertiesListOffset);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

            MarkNodeAsVisited(node.GetHashNode());
        }
    }

    /// <summary>
    /// Emits the same layout as ceil, with a floor start marker in place of the ceil marker.
    /// </summary>
    public override void Visit(MathFloorExpressionAstNode node)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Visit MathFloorExpressionAstNode"))
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // Value, step and offset must each be Int or Void, or an InvalidTypeGardeBexException
            // stops the visit.
            CheckTypeParametersMathExpression(new List<IASTNode>
                                              {
                                                  node.Value,
                                                  node.Step,
                                                  node.Offset
                                              });

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            _propertiesList.Add(new StartFloorMathExpressionProperties(node.Level));
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            node.Value.Access(this);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "-"));
            var countFrom = _propertiesList.Count;
            node.Offset.Access(this);
            // Captures just the offset's entries for reuse after the multiply by step.
            var propertiesListOffset = _propertiesList.Skip(countFrom).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

            _propertiesList.Add(new StartDivisionExpressionProperties(node.Level));
            var countFromStep = _propertiesList.Count;
            node.Step.Access(this);
            // The step slice is passed to the end division marker and then appended again as the
            // multiplier.
            var propertiesListStep = _propertiesList.Skip(countFromStep).ToList();
            _propertiesList.Add(new EndDivisionExpressionProperties(node.Level, propertiesListStep));
            _propertiesList.Add(new EndMathExpressionProperties(node.Level));
            _propertiesList.Add(new StringExpressionProperties(node.Level, "*"));

            _propertiesList.AddRange(propertiesListStep);

            _propertiesList.Add(new StringExpressionProperties(node.Level, "+"));

            _propertiesList.AddRange(propertiesListOffset);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

            MarkNodeAsVisited(node.GetHashNode());
        }
    }

    /// <summary>
    /// Emits the ceil and floor layout with a round marker, and also wraps the division in decimal
    /// cast markers.
    /// </summary>
    public override void Visit(MathRoundExpressionAstNode node)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Visit MathRoundExpressionAstNode"))
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            CheckTypeParametersMathExpression(new List<IASTNode>
                                              {
                                                  node.Value,
                                                  node.Step,
                                                  node.Offset
                                              });

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            _propertiesList.Add(new StartRoundMathExpressionProperties(node.Level));

            // The decimal cast opens before (value - offset) and closes after the division. The
            // shape reads as round((value - offset) / step) * step + offset; value 18, step 5 and
            // offset 2 give round(3.2) * 5 + 2 = 17.
            _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(decimal)));

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "("));
            node.Value.Access(this);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "-"));
            var countFrom = _propertiesList.Count;
            node.Offset.Access(this);
            var propertiesListOffset = _propertiesList.Skip(countFrom).ToList();
            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

            _propertiesList.Add(new StartDivisionExpressionProperties(node.Level));
            var countFromStep = _propertiesList.Count;
            node.Step.Access(this);
            var propertiesListStep = _propertiesList.Skip(countFromStep).ToList();
            _propertiesList.Add(new EndDivisionExpressionProperties(node.Level, propertiesListStep));

            // The cast closes before the end of the round marker, so only the division result is
            // cast, not the multiply-back.
            _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(decimal)));

            _propertiesList.Add(new EndMathExpressionProperties(node.Level));
            _propertiesList.Add(new StringExpressionProperties(node.Level, "*"));

            _propertiesList.AddRange(propertiesListStep);

            _propertiesList.Add(new StringExpressionProperties(node.Level, "+"));

            // The offset entries are appended a second time, after the plus sign, restoring the
            // shift subtracted earlier.
            _propertiesList.AddRange(propertiesListOffset);

            _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, ")"));

            MarkNodeAsVisited(node.GetHashNode());
        }
    }
}
