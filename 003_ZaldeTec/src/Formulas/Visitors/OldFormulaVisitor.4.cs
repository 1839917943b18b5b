/*
 * Translates null checks, aggregate statements, if functions and comparisons from the formula AST
 * into a flat, ordered sequence of expression-property objects appended to the shared
 * _propertiesList. Each visit checks the node's hash with IsVisitedChildren, returns early on a
 * repeat, and records the hash with MarkNodeAsVisited when done, so a node reached twice is
 * emitted once. Wrapping, such as a decimal, string, date or long cast, a null check or a
 * dimension condition, is expressed by adding a start marker, recursing with Access(this) and
 * adding the matching end marker, so the order of Add calls is the structure. For if functions, a
 * condition made only of constants is evaluated with DataTable.Compute; the emitted condition is
 * then discarded and only the chosen branch is kept.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;

namespace ZaldeTec.Formulas.Visitors
{
    /// <summary>
    /// Implementa la traducción que el algoritmo aplica a un grafo REWRITE.
    /// </summary>
    public sealed partial class OldFormulaVisitor : GardeBex.AST.BaseASTNode.ASTTreeVisitor
    {
        /// <summary>
        /// Implementa la traducción de una verificación de nulo.
        /// </summary>
        /// <param name="node">Un nodo <literal>BoolFunctionASTNode</literal>.</param>
        public override void Visit(GardeBex.AST.ASTNodes.Statements.BoolFunctionASTNode node)
        {
            // The trace scope is disposed on every exit, including the early return for an already
            // visited node.
            using (_traceLogger.DeriveTraceEventsLogScope("Visit BoolFunctionASTNode"))
            {
                // Without this check, a node reached through more than one parent would add its
                // properties again.
                if (IsVisitedChildren(node.GetHashNode()))
                {
                    return;
                }
                switch (node.StatementType)
                {
                    // Verificar si es un campo 
                    case StatementASTNodeEnum.IsNullMainEntity:
                        // The entity node must be a PrimitiveASTNode of a string pair, or the cast
                        // throws; Item2 is passed before Item1 to GetField, together with _appId.
                        DataSetFieldDTO field = _formulasService.GetField(((PrimitiveASTNode<(string, string)>)node.EntityASTNode).Value.Item2, ((PrimitiveASTNode<(string, string)>)node.EntityASTNode).Value.Item1, _appId);
                        // A null check on a field becomes a single property carrying the field id
                        // and its column alias at the node's level.
                        _propertiesList.Add(new IsNullExpressionProperties(node.Level, field.Id, field.ColumnAlias));
                        break;
                    // Verificar si son parentesis
                    case StatementASTNodeEnum.IsNullStatement:
                        // Start and end markers bracket everything the inner node adds, so the
                        // null check applies to the whole nested expression.
                        _propertiesList.Add(new StartIsNullExpressionProperties(node.Level));
                        node.ASTNode.Access(this);
                        _propertiesList.Add(new EndIsNullExpressionProperties(node.Level));
                        break;
                }

                // A StatementType matching neither case adds nothing, but the node is still marked
                // visited.
                MarkNodeAsVisited(node.GetHashNode());
            }
        }

        /// <summary>
        /// Implementa la traducción de una función para mañejar de manera general las agregaciones.
        /// </summary>
        /// <param name="node">Un nodo <literal>AggregateStatementWithFuncNode</literal>.</param>
        public override void Visit(AggregateStatementWithFuncASTNode node)
        {
            using (_traceLogger.DeriveTraceEventsLogScope("Visit AggregateStatementWithFuncASTNode"))
            {
                if (IsVisitedChildren(node.GetHashNode()))
                {
                    return;
                }

                // The type of the enclosing expression tree is compared below with the node's own
                // type to decide whether a decimal cast is needed.
                var parentExpressionNodeType = node.GetASTTreeType();
                var nodeType = node.GetASTNodeType();
                // This is null when there is no enclosing IfFuncASTNode; the ?. comparison below
                // is then simply false.
                var ifNode = node.GetParentOfTypeOrDefault<IfFuncASTNode>();   //Cuando esta adentro de un if

                // Inside an if condition or an AggrGardeBex statement, the expression is added
                // without the decimal cast.
                if (node.IsParentType(typeof(IfConditionASTNode)) || node.IsParentType(typeof(AggrGardeBexStatementASTNode)))   // validando si esta contenido en un if o una funcion de metaing
                {
                    // Directly inside an if condition or an AggrGardeBex statement, the expression
                    // is added as is, whatever its type.
                    _propertiesList.Add(GetExpression(_formulasService, _appId, node));
                }
                else
                {
                    // Example: a Numeric aggregate inside a Decimal tree, or inside an if whose
                    // type is Decimal, comes out as StartToDecimal, expression, EndToDecimal.
                    if (nodeType == ASTNodeType.Numeric && (parentExpressionNodeType == ASTNodeType.Decimal || ifNode?.GetASTNodeType() == ASTNodeType.Decimal))
                    {
                        _propertiesList.Add(new StartToDecimalFunctionExpressionProperties(node.Level));
                        _propertiesList.Add(GetExpression(_formulasService, _appId, node));
                        _propertiesList.Add(new EndToDecimalFunctionExpressionProperties(node.Level));
                    }
                    else
                    {
                        _propertiesList.Add(GetExpression(_formulasService, _appId, node));
                    }
                }

                MarkNodeAsVisited(node.GetHashNode());
            }
        }

        /// <summary>
        /// Implementa la traducción de una función para mañejar de manera general las operaciones correspondientes.
        /// </summary>
        /// <param name="node">Un nodo <literal>AggregateStatementWithOperationsASTNode</literal>.</param>
        public override void Visit(AggregateStatementWithOperationsASTNode node)
        {
            using (_traceLogger.DeriveTraceEventsLogScope("Visit AggregateStatementWithOperationsASTNode"))
            {
                if (IsVisitedChildren(node.GetHashNode()))
                {
                    return;
                }

                var parentExpressionNodeType = node.GetASTTreeType();
                var nodeType = node.GetASTNodeType();

                // Unlike the aggregate-function visit, only an IfConditionASTNode parent skips the
                // cast here, and an enclosing if's type is not considered.
                if (node.IsParentType(typeof(IfConditionASTNode)))
                {
                    _propertiesList.Add(GetExpression(_formulasService, _appId, node));
                }
                else if (parentExpressionNodeType == ASTNodeType.Decimal && nodeType == ASTNodeType.Numeric) // casteo el nodo numérico a decimal
                {
                    // A Numeric node inside a Decimal tree is bracketed by the decimal-cast
                    // markers so both sides carry the same type.
                    _propertiesList.Add(new StartToDecimalFunctionExpressionProperties(node.Level));
                    _propertiesList.Add(GetExpression(_formulasService, _appId, node));
                    _propertiesList.Add(new EndToDecimalFunctionExpressionProperties(node.Level));
                }
                else
                {
                    _propertiesList.Add(GetExpression(_formulasService, _appId, node));
                }

                MarkNodeAsVisited(node.GetHashNode());
            }
        }

        /// <summary>
        /// Emits an if function either as the one branch a constant condition selects or as a full
        /// Start, condition, Then, branch, Else, branch, End sequence, adding casts so both
        /// branches agree on type.
        /// </summary>
        private void ReadIfNode(IfFuncASTNode node)
        {
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // When the condition node's type is Bool, the condition and then branch are not
            // translated: only the else branch is emitted, or a null constant when there is none.
            if (node.IfCondition.GetASTNodeType() == ASTNodeType.Bool)
            {
                if (node.IfElse != null)
                {
                    node.IfElse.Access(this);
                }
                else
                {
                    _propertiesList.Add(new NullConstantsExpressionProperties(node.Level));
                }

                // Marking the children hash keeps the untranslated parts from being emitted by a
                // later visit.
                MarkNodeAsVisited(node.GetChildrenNodeHash());
            }
            else
            {
                var startIfExpression = new StartIfExpressionProperties(node.Level);
                _propertiesList.Add(startIfExpression);
                // The count is taken right after the start marker, so condition properties begin
                // at this index and the start marker sits at index ifConditionCounter - 1.
                var ifConditionCounter = _propertiesList.Count;

                node.IfCondition.Access(this);

                var ifConditionList = _propertiesList.Skip(ifConditionCounter).ToArray();

                // Folding is only attempted when every property the condition produced reports
                // itself as a constant expression.
                if (ifConditionList.All(x => x.IsConstantExpression()))
                {
                    var ifCondition = new StringBuilder();


                    // Builds a DataTable expression string, each item followed by a space; a
                    // property type matching no case contributes only the space.
                    foreach (var item in ifConditionList)
                    {
                        switch (item)
                        {
                            case IDivisionExpressionProperties:
                                ifCondition.Append('/');
                                break;
                            case IValueExpression valueExpression:
                                ifCondition.Append(valueExpression.Expression);
                                break;

                            case ILogicExpressionProperties logicExpressionProperties:
                                ifCondition.Append(logicExpressionProperties.Operator);
                                break;

                            case CompareOperatorExpressionProperties compareOperatorExpressionProperties:
                                // DataTable expressions write inequality as <>, so a condition
                                // emitted as 3 != 4 becomes "3 <> 4 ".
                                var ifExpression = compareOperatorExpressionProperties.Operator == "!=" ? "<>" : compareOperatorExpressionProperties.Operator;
                                ifCondition.Append(ifExpression);
                                break;

                        }

                        ifCondition.Append(' ');

                    }


                    var codition = ifCondition.ToString();

                    try
                    {
                        var dataTable = new DataTable();
                        // Compute returns an object; a non-Boolean result such as a number throws
                        // on the cast, and, like a parse error, is caught below.
                        var response = (Boolean)dataTable.Compute(codition, string.Empty);

                        // Removes the StartIf marker and all condition properties. Example:
                        // ifConditionCounter 5 with 9 items calls RemoveRange(4, 5), leaving the
                        // first 4.
                        _propertiesList.RemoveRange(ifConditionCounter - 1, _propertiesList.Count - (ifConditionCounter - 1));

                        if (response)
                        {
                            // On true, only the then branch is emitted and the else branch is
                            // marked visited so it is not emitted later.
                            node.IfThen.Access(this);
                            if (node.IfElse != null)
                            {
                                MarkNodeAsVisited(node.IfElse.GetChildrenNodeHash());
                            }
                        }
                        else
                        {
                            if (node.IfElse == null)
                            {
                                // On false with no else branch, a null constant takes the place of
                                // the whole if.
                                _propertiesList.Add(new NullConstantsExpressionProperties(node.Level));
                            }
                            else
                            {
                                node.IfElse.Access(this);
                            }

                            MarkNodeAsVisited(node.IfThen.GetChildrenNodeHash());
                        }

                        MarkNodeAsVisited(node.GetHashNode());
                        // Returning here skips the full if translation; the node was already
                        // marked on the line above.
                        return;
                    }
                    catch (Exception)
                    {
                        // Si la condición no se puede evaluar, se traduce el if completo
                    }
                }

                // Reached when folding is not attempted or fails, in which case the StartIf marker
                // and condition stay in the list.
                _propertiesList.Add(new ThenIfExpressionProperties());

                var isElseCastToString = false;
                var isElseCastToDateOrDateTime = false;
                ASTNodeType? ifThenType = null;
                if (node.IfThen != null)
                {
                    ifThenType = node.IfThen.GetASTNodeType();
                }
                ASTNodeType? ifElseType = null;
                if (node.IfElse != null)
                {
                    ifElseType = node.IfElse.GetASTNodeType();
                    // A String else with a non-String then wraps the then branch in a string cast,
                    // so both branches yield strings.
                    isElseCastToString = ifElseType == ASTNodeType.String && ifThenType != ASTNodeType.String;
                    // A Date or DateTime else with a numeric then wraps the then branch in the
                    // matching date cast; a null then type counts as not numeric.
                    isElseCastToDateOrDateTime = IsDateTimeASTNodeType(ifElseType.Value) && IsNumericASTNodeType(ifThenType);

                    if (isElseCastToString)
                    {
                        _propertiesList.Add(new StartToStringFunctionExpressionProperties());
                    }
                    else if (isElseCastToDateOrDateTime)
                    {
                        if (ifElseType == ASTNodeType.DateTime)
                        {
                            _propertiesList.Add(new StartToDateTimeExpressionProperties());
                        }
                        else
                        {
                            _propertiesList.Add(new StartToDateExpressionProperties());
                        }
                    }
                }

                // A long cast is used only when the if, then and else are all Numeric; with no
                // else branch ifElseType stays null, so it is false.
                var isElseLongExpression = node.GetASTNodeType() == ASTNodeType.Numeric && ifThenType == ASTNodeType.Numeric && ifElseType == ASTNodeType.Numeric;

                if (node.IfThen == null)
                {
                    // A missing then branch is written as the literal null text.
                    _propertiesList.Add(new StringSpecialCharactersExpressionProperties(node.Level, "null"));

                }
                else if (isElseLongExpression)
                {
                    _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
                    node.IfThen.Access(this);
                    _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
                }
                else
                {
                    node.IfThen.Access(this);
                }


                // The closing markers repeat the choice made for the opening ones, keeping each
                // start and end pair balanced.
                if (isElseCastToString)
                {
                    _propertiesList.Add(new EndToStringFunctionExpressionProperties());
                }
                else if (isElseCastToDateOrDateTime)
                {
                    if (ifElseType == ASTNodeType.DateTime)
                    {
                        _propertiesList.Add(new EndToDateTimeExpressionProperties());
                    }
                    else
                    {
                        _propertiesList.Add(new EndToDateExpressionProperties());
                    }
                }


                if (node.IfElse != null)
                {
                    // The else marker carries empty text when a real else branch follows; without
                    // one it carries "null" instead.
                    _propertiesList.Add(new ElseIfExpressionProperties(node.Level, string.Empty));

                    // The mirror test: a String then with a non-String else casts the else branch.
                    // Example: then String and else Numeric gives false at the earlier check and
                    // true here, so only the else branch is wrapped.
                    isElseCastToString = ifElseType != ASTNodeType.String && ifThenType == ASTNodeType.String;
                    // A Date or DateTime then with a numeric else wraps the else branch in the
                    // cast matching the then type.
                    isElseCastToDateOrDateTime = IsDateTimeASTNodeType(ifThenType) && IsNumericASTNodeType(ifElseType.Value);

                    if (isElseCastToString)
                    {
                        _propertiesList.Add(new StartToStringFunctionExpressionProperties());
                    }
                    else if (isElseCastToDateOrDateTime)
                    {
                        if (ifThenType == ASTNodeType.DateTime)
                        {
                            _propertiesList.Add(new StartToDateTimeExpressionProperties());
                        }
                        else
                        {
                            _propertiesList.Add(new StartToDateExpressionProperties());
                        }
                    }

                    if (isElseLongExpression)
                    {
                        _propertiesList.Add(new StartCastTypeExpressionProperties(node.Level, typeof(long)));
                        node.IfElse.Access(this);
                        _propertiesList.Add(new EndCastTypeExpressionProperties(node.Level, typeof(long)));
                    }
                    else
                    {
                        node.IfElse.Access(this);
                    }


                    if (isElseCastToString)
                    {
                        _propertiesList.Add(new EndToStringFunctionExpressionProperties());
                    }
                    else if (isElseCastToDateOrDateTime)
                    {
                        if (ifThenType == ASTNodeType.DateTime)
                        {
                            _propertiesList.Add(new EndToDateTimeExpressionProperties());
                        }
                        else
                        {
                            _propertiesList.Add(new EndToDateExpressionProperties());
                        }
                    }
                }
                else
                {
                    _propertiesList.Add(new ElseIfExpressionProperties(node.Level, "null"));
                }


                _propertiesList.Add(new EndIfExpressionProperties());
            }
            // Also reached after the Bool-condition branch, which marked only the children hash.
            MarkNodeAsVisited(node.GetHashNode());
        }

        private bool IsDateTimeASTNodeType(ASTNodeType? nodeType)
        {
            // A null type falls to the discard arm and yields false.
            return nodeType switch
            {
                ASTNodeType.Date or ASTNodeType.DateTime => true,
                _ => false
            };
        }

        private bool IsNumericASTNodeType(ASTNodeType? nodeType)
        {
            // Numeric, Decimal, Int and Double count as numeric; null yields false.
            return nodeType switch
            {
                ASTNodeType.Numeric or ASTNodeType.Decimal or ASTNodeType.Int or ASTNodeType.Double => true,
                _ => false
            };
        }
        public override void Visit(IfFuncASTNode node)
        {
            // The trace scope covers only the ReadIfNode call, which holds all of the if
            // translation.
            using (_traceLogger.DeriveTraceEventsLogScope("Visit IfFuncASTNode"))
                ReadIfNode(node);
        }

        /// <summary>
        /// Implementa la traducción de una clase binaria.
        /// </summary>
        public override void Visit(CompareOperationAstNode node)
        {
            // Unlike the other visits, this one opens no trace scope.
            if (IsVisitedChildren(node.GetHashNode()))
            {
                return;
            }

            // A plain entity on the left makes the whole comparison bracketed by
            // dimension-condition markers.
            bool leftHasSimpleEntity = node.Left is SimpleEntityASTNode;
            var leftASTType = node.Left.GetASTNodeType();
            var rightASTType = node.Right.GetASTNodeType();

            var hasRightTemporalASTType = rightASTType == ASTNodeType.Date
                || rightASTType == ASTNodeType.DateTime
                || rightASTType == ASTNodeType.Time;

            // Example: a String field compared with a Date value; the left side is emitted through
            // a string-to-temporal cast using the right side's type, then the operator and right
            // side follow unchanged.
            if (hasRightTemporalASTType && leftASTType == ASTNodeType.String)
            {
                if (leftHasSimpleEntity)
                {
                    _propertiesList.Add(new StartConditionWithDimension());
                }
                AddStringCastForTemporalComparison(node.Left, rightASTType);
                node.CompareOperator.Access(this);
                node.Right.Access(this);
                if (leftHasSimpleEntity)
                {
                    _propertiesList.Add(new EndConditionWithDimension());
                }            
            }
            else if (rightASTType== ASTNodeType.String && 
                (leftASTType == ASTNodeType.Date
                    || leftASTType == ASTNodeType.DateTime
                    || leftASTType == ASTNodeType.Time))
            {
                if (leftHasSimpleEntity)
                {
                    _propertiesList.Add(new StartConditionWithDimension());
                }
                // The reverse mismatch: the left temporal side is emitted as is and the String
                // right side is cast to the left side's temporal type.
                node.Left.Access(this);
                node.CompareOperator.Access(this);
                AddStringCastForTemporalComparison(node.Right, leftASTType);
                if (leftHasSimpleEntity)
                {
                    _propertiesList.Add(new EndConditionWithDimension());
                }
            }
            else if (leftHasSimpleEntity)
            {
                // With no string and temporal mismatch but a simple entity on the left, the three
                // parts are emitted in order inside the dimension markers.
                _propertiesList.Add(new StartConditionWithDimension());
                node.Left.Access(this);
                node.CompareOperator.Access(this);
                node.Right.Access(this);
                _propertiesList.Add(new EndConditionWithDimension());
            }
            // In any other combination this method adds nothing and does not visit Left, the
            // operator or Right before marking the node.
            MarkNodeAsVisited(node.GetHashNode());
        }
    }
}
