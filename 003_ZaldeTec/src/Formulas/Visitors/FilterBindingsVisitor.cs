/*
 * Collects, for each aggregation function in a formula, the entities that filter or total its
 * aggregated entity. Only Visit(AggregationFunctionASTNode) does any work; every other Visit
 * overload is empty, so the result depends only on the aggregation nodes passed to this visitor.
 * For each such node, GetStatementsEntities gathers the entities from its filter and total parts
 * and pairs them with the aggregated entity, and AddBindingsToResult merges the pair into Result.
 * Result lives as long as the instance, so visiting several nodes with one visitor accumulates
 * their bindings.
 */
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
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
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Models;
using System.Data;

namespace ZaldeTec.Formulas.Visitors
{
    public sealed class FilterBindingsVisitor : IASTTreeVisitor
    {
        /// <summary>
        /// Maps each aggregated entity to the entities that restrict it. A key's list keeps
        /// duplicates when the same entity is bound more than once, and this class never clears it.
        /// </summary>
        public Dictionary<FormulaEntity, List<FormulaEntity>> Result { get; private set; }
        public FilterBindingsVisitor()
        {
            Result = new();
        }

        #region Tables
        /// <summary>
        /// Table, primitive, statement and collection nodes add no bindings, and this visitor does
        /// not descend from them into nested nodes.
        /// </summary>
        public void Visit(SimpleEntityASTNode node) { }
        public void Visit(SetEntityASTNode node) { }
        public void Visit(DistinctEntityASTNode node) { }
        #endregion

        #region Primitives
        public void Visit(NumberASTNode node) { }
        public void Visit(StringASTNode node) { }
        public void Visit(CompareDateTimeValueAstNode node) { }
        public void Visit(CompareIntValueAstNode node) { }
        public void Visit(CompareDoubleValueAstNode node) { }
        public void Visit(CompareVariableValueAstNode node) { }
        public void Visit(CompareUnknownValueAstNode node) { }
        public void Visit(CompareOperatorAstNode node) { }
        public void Visit(AmpersandOperationASTNode node) { }

        #endregion

        #region Statements

        public void Visit(AggregateStatementWithFuncASTNode node) { }
        public void Visit(AggregateStatementWithOperationsASTNode node) { }
        public void Visit(EmbeddedStatementASTNode node) { }

        public void Visit(FilterASTNode node) { }
        public void Visit(FilterValuesAstNode node) { }
        public void Visit(TotalASTNode node) { }


        public void Visit(AggregateStatementWithAggrGardeBexAstNode node) { }
        public void Visit(AggrGardeBexStatementASTNode node) { }

        public void Visit(BoolFunctionASTNode node) { }

        #endregion


        #region Collections

        public void Visit(OperationsASTNode node) { }
        public void Visit(AggregateStatementsASTNode node) { }
        public void Visit(ComplexCompareASTNode node) { }
        public void Visit(EntitiesASTNode node) { }
        public void Visit(ValuesASTNode node) { }
        public void Visit(ArgumentsASTNode node) { }

        #endregion

        #region Expressions

        public void Visit(OperationASTNode node) { }

        #region LogicOperation

        public void Visit(LogicAndExpressionASTNode node) { }
        public void Visit(LogicOrExpressionASTNode node) { }

        #endregion LogicOperation

        public void Visit(AggregationFunctionASTNode node)
        {
            // Statement types other than the two handled below go to the default branch and add
            // nothing.
            var type = node.Statement.StatementType;
            switch (type)
            {
                case StatementASTNodeEnum.AggregateWithFunc:
                    // The cast relies on StatementType matching the node's actual class; if they
                    // differ, it throws InvalidCastException.
                    var withFuncs = (AggregateStatementWithFuncASTNode)node.Statement;
                    // Example: an aggregate over entity A with a filter on B and a total over C
                    // and D adds A → [B, C, D].
                    AddBindingsToResult(GetAggregateWithFuncStatementsBinding(withFuncs));
                    break;
                case StatementASTNodeEnum.AggregateWithAggr:
                    var withAggrGardeBexs = (AggregateStatementWithAggrGardeBexAstNode)node.Statement;
                    // The outer aggregate's filter and total entities become the binding list both
                    // for the inner aggregates and for the entities named in AggrGardeBexEntity.
                    var outerAggregateStatementsEntities = GetStatementsEntities(withAggrGardeBexs.Statements);
                    var gardeBexAstNode = withAggrGardeBexs.AggrGardeBexEntity;
                    var outerStatements = gardeBexAstNode.EntityASTNodes.Select(e => FormulaEntity.Create(e.Value)).ToList();
                    // Looks exactly three levels below EmbeddedFunction (children's children's
                    // children); aggregate-with-function nodes at any other depth are not picked
                    // up.
                    var innerAggregateWithFuncNodes = gardeBexAstNode
                                                          .EmbeddedFunction.Children
                                                          .SelectMany(ch => ch.Children.SelectMany(c => c.Children))
                                                          .Where(ch => ch is AggregateStatementWithFuncASTNode)
                                                          .Select(ch => (AggregateStatementWithFuncASTNode)ch);

                    foreach (var innerAggregate in innerAggregateWithFuncNodes)
                    {
                        // Only the key of the inner binding is used; the inner aggregate's own
                        // filter entities are dropped and replaced by the outer list. For example,
                        // an inner aggregate over X filtered by Y, inside an outer aggregate
                        // filtered by Z, adds X → [Z], not X → [Y].
                        var subInnerAggregationBinding = GetAggregateWithFuncStatementsBinding(innerAggregate);
                        AddBindingsToResult(
                            KeyValuePair.Create(subInnerAggregationBinding.Key, outerAggregateStatementsEntities)
                        );
                    }

                    // Each entity listed in AggrGardeBexEntity is bound to the same outer filter
                    // and total entities.
                    foreach (var outerFormulaEntity in outerStatements)
                    {
                        AddBindingsToResult(
                            KeyValuePair.Create(outerFormulaEntity, outerAggregateStatementsEntities)
                        );
                    }

                    break;
                default:
                    break;
            }
        }

        #region If

        /// <summary>
        /// If, string, math and date function nodes add no bindings, and their arguments are not
        /// visited from here.
        /// </summary>
        public void Visit(IfFuncASTNode node) { }
        public void Visit(IfResultASTNode node) { }
        public void Visit(IfConditionASTNode node) { }

        #endregion If

        public void Visit(UnaryNegativeOperatorAstNode node) { }

        public void Visit(EmbeddedIfASTNode node) { }
        public void Visit(NotIfASTNode node) { }

        #region Math

        public void Visit(MathCeilExpressionAstNode node) { }
        public void Visit(MathFloorExpressionAstNode node) { }
        public void Visit(MathRoundExpressionAstNode node) { }
        public void Visit(MathModExpressionAstNode node) { }
        public void Visit(MathFabsExpressionAstNode node) { }

        #endregion Math

        #region String

        public void Visit(StringLeftExpressionAstNode node) { }
        public void Visit(StringRightExpressionAstNode node) { }
        public void Visit(StringMidExpressionAstNode node) { }
        public void Visit(StringLtrimExpressionAstNode node) { }
        public void Visit(StringRtrimExpressionAstNode node) { }
        public void Visit(StringTrimExpressionAstNode node) { }
        public void Visit(StringUpperExpressionAstNode node) { }
        public void Visit(StringLowerExpressionAstNode node) { }
        public void Visit(StringCapitalizeExpressionAstNode node) { }
        public void Visit(StringLenExpressionAstNode node) { }
        public void Visit(StringReplaceExpressionAstNode node) { }
        public void Visit(StringSubfieldExpressionAstNode node) { }
        #endregion String


        #region Date
        public void Visit(DateExpressionAstNode node) { }
        public void Visit(TodayExpressionAstNode node) { }
        public void Visit(AddMonthsExpressionAstNode node) { }
        public void Visit(AddYearsExpressionAstNode node) { }
        public void Visit(IntervalExpressionAstNode node) { }
        public void Visit(MakeDateExpressionAstNode node) { }
        public void Visit(QuarterStartExpressionAstNode node) { }
        public void Visit(QuarterEndExpressionAstNode node) { }
        public void Visit(YearStartExpressionAstNode node) { }
        public void Visit(YearEndExpressionAstNode node) { }
        public void Visit(MonthStartExpressionAstNode node) { }
        public void Visit(MonthEndExpressionAstNode node) { }
        public void Visit(NowExpressionAstNode node) { }
        #endregion Date

        /// <summary>
        /// Concatenation aggregates are not handled like AggregationFunctionASTNode and add
        /// nothing.
        /// </summary>
        public void Visit(ConcatAggregationFunctionASTNode node) { }

        #endregion

        /// <summary>
        /// Merges one key/list pair into Result: a new key gets its own list, and an existing key
        /// has the entities appended.
        /// </summary>
        private void AddBindingsToResult(KeyValuePair<FormulaEntity, List<FormulaEntity>> statementBinding)
        {
            var (outerStatement, innerEntites) = statementBinding;
            // TryAdd stores a copy of the list, so the same source list can be passed for many
            // keys, as the AggregateWithAggr branch does, without a later AddRange on one key
            // changing another key's list.
            if (!Result.TryAdd(outerStatement, innerEntites.ToList()))
            {
                // The new entities are appended without removing duplicates, so binding A → [B]
                // twice yields A → [B, B].
                Result[outerStatement].AddRange(innerEntites);
            }
        }

        /// <summary>
        /// Reads the entities referenced by the filter and total parts of an aggregate's statement
        /// block, in child order.
        /// </summary>
        private List<FormulaEntity> GetStatementsEntities(AggregateStatementsASTNode statements)
        {
            var res = new List<FormulaEntity>();
            // A missing statement block or child list yields an empty list rather than an
            // exception.
            if (statements is null || statements.Children is null)
            {
                return res;
            }

            // Only filter and total parts contribute, and other parts of the statement are
            // ignored. Both kinds are cast to their common base so that one loop can handle them.
            var filterNodes = statements.Children
                .Where(ch => ch is FilterASTNode || ch is TotalASTNode)
                .Cast<PartAggregateStatementASTNode>()
                .ToList();

            foreach (var filterNode in filterNodes)
            {
                if (filterNode is FilterASTNode f)
                {
                    // Filters without an entity, and every OneFilterASTNode, add nothing.
                    if (f.Entity is not null && f is not OneFilterASTNode)
                    {
                        res.Add(FormulaEntity.Create(f.Entity.Value));
                    }

                    continue;
                }

                if (filterNode is TotalASTNode t)
                {
                    // A total contributes every entity in its item list, in order.
                    res.AddRange(t.Entities.Items
                        .Select(item => FormulaEntity.Create(item.Value))
                    );
                }
            }

            return res;
        }

        /// <summary>
        /// Builds the binding for one aggregate-with-function node, with its own entity as the key
        /// and its filter and total entities as the value.
        /// </summary>
        private KeyValuePair<FormulaEntity, List<FormulaEntity>> GetAggregateWithFuncStatementsBinding(AggregateStatementWithFuncASTNode aggregateNode)
        {
            var res = new List<FormulaEntity>();

            var outerStatement = aggregateNode.Entity;
            var formulaEntity = FormulaEntity.Create(outerStatement.Value);

            var agregate = aggregateNode.Statements;
            // Without statements the key is still returned with an empty list, so
            // AddBindingsToResult registers the entity even when nothing filters it.
            if (agregate is null)
            {
                return new KeyValuePair<FormulaEntity, List<FormulaEntity>>(
                    formulaEntity,
                    new List<FormulaEntity>()
                );
            }

            res = GetStatementsEntities(agregate);
            return new KeyValuePair<FormulaEntity, List<FormulaEntity>>(
                 formulaEntity,
                 res
           );
        }

        /// <summary>
        /// Math, field-selection, comparison, variable and constant nodes also add no bindings.
        /// </summary>
        public void Visit(MathOperationPrimitiveASTNode node)
        {

        }

        public void Visit(MathOperationExpressionASTNode node)
        {

        }

        public void Visit(GetFieldSelectionExpressionAstNode node)
        {

        }

        public void Visit(GetSelectedCountExpressionAstNode node)
        {

        }

        public void Visit(CompareOperationAstNode node)
        {

        }

        /// <summary>
        /// The cancellation token is not used.
        /// </summary>
        public void Visit(VariableConstantExpressionASTNode node, CancellationToken cToken = default)
        {
        }

        public void Visit(VariableTextExpressionASTNode node)
        {

        }

        public void Visit(ConstantsStatementASTNode node)
        {

        }
    }
}
