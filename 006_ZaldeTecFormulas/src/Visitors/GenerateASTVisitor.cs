/*
 * Builds the formula AST from the ANTLR parse tree by overriding the generated visitor: each Visit
 * method turns one grammar rule into a specific AST node and records its start position, usually
 * the character offset `Start.StartIndex`. Rules with no override go through the default
 * `VisitChildren`, which visits each child in order and folds the results through
 * `AggregateResult`. `AggregateResult` and its helpers merge sibling results into collection nodes
 * (operations, arguments, entities, values, aggregate statements), choosing the merge by the
 * `Type` of the value built so far. Tokens and the `null` results of some overrides are skipped by
 * that fold. The class keeps no fields, so one instance holds no state between visits.
 */
using System.Globalization;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using ZaldeTec.Formulas.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.BinaryOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.If;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.LogicOperations;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.MathExpression;
using ZaldeTec.Formulas.AST.ASTNodes.Expressions.StringExpressions;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.AST.BaseASTNode;
using ZaldeTec.Formulas.BaseParser;
using static ZaldeTec.Formulas.AST.ASTNodes.Statements.ConstantsStatementASTNode;
using GardeBexFuncParser = ZaldeTec.Formulas.BaseParser.FormulaParser.AggrGardeBexFuncContext;
using GardeBexFuncStatParser = ZaldeTec.Formulas.BaseParser.FormulaParser.AggrGardeBexFuncStatContext;

namespace ZaldeTec.Formulas.Visitors;

/// <summary>
///     Посетитель для построения AST
/// </summary>
internal sealed class GenerateASTVisitor : FormulaParserBaseVisitor<IASTNode>
{
    /// <summary>
    /// Wraps whatever the folded children produced into a single operation. The position here is
    /// `SourceInterval.a`, the index of the first token, whereas the other methods use the
    /// character offset `Start.StartIndex`.
    /// </summary>
    private IASTNode CastToOperation(IRuleNode context)
    {
        return new OperationASTNode(VisitChildren(context), context.SourceInterval.a);
    }

    /// <summary>
    /// Keeps the raw matched text of the rule unchanged as the string value.
    /// </summary>
    public override IASTNode VisitString(FormulaParser.StringContext context)
    {
        return new StringASTNode(context.GetText(), context.Start.StartIndex);
    }

    /// <summary>
    /// Parses with the invariant culture and `NumberStyles.Any`, so "1.5" reads as 1.5 on any
    /// machine, while "1,5" reads as 15 because the comma is taken as a thousands separator. Text
    /// that still fails to parse throws.
    /// </summary>
    public override IASTNode VisitNumber(FormulaParser.NumberContext context)
    {
        if (!double.TryParse(context.GetText(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result))
            throw new Exception("Error with parsing double value");

        // A negative literal is split into a unary minus over its absolute value, so "-3" becomes
        // negate(3). `double.IsNegative` is also true for -0.0, so "-0" takes the unary path as
        // well.
        if (!double.IsNegative(result))
            return new NumberASTNode(result, context.Start.StartIndex);
        
        return new UnaryNegativeOperatorAstNode( new NumberASTNode(Math.Abs(result), context.Start.StartIndex), context.Start.StartIndex);
    }

    /// <summary>
    /// The comparison operator is wrapped in an `OperationASTNode`. `VisitIfConditionExpr` and
    /// `VisitIfConditionExprWithEntity` rely on this wrapper and unwrap it again through
    /// `.Operation`.
    /// </summary>
    public override IASTNode VisitOperation(FormulaParser.OperationContext context)
    {
        return new OperationASTNode(new CompareOperatorAstNode(context.GetText(), context.Start.StartIndex), context.Start.StartIndex);
    }
    
    public override IASTNode VisitIfOperation(FormulaParser.IfOperationContext context)
    {
        return new OperationASTNode(new CompareOperatorAstNode(context.GetText(), context.Start.StartIndex), context.Start.StartIndex);
    }
    
    /// <summary>
    /// The entity is the tuple of the first two string children of `simpleEntity`. Fewer than two
    /// strings would throw on the index.
    /// </summary>
    public override IASTNode VisitSetEntity(FormulaParser.SetEntityContext context)
    {
        return new SetEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                    context.simpleEntity().@string()[1].GetText()),
                context.Start.StartIndex);
    }    

    /// <summary>
    /// Built the same way as the set entity but typed as a simple entity. `VisitDistinctEntity` and
    /// `VisitSimpleFunctionMainEntity` cast the visit result to `SimpleEntityASTNode` and depend on
    /// this return type.
    /// </summary>
    public override IASTNode VisitMainEntity(FormulaParser.MainEntityContext context)
    {
        return new SimpleEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                    context.simpleEntity().@string()[1].GetText()),
                context.Start.StartIndex);
    }

    public override IASTNode VisitSimpleStatement(FormulaParser.SimpleStatementContext context)
    {
        return CastToOperation(context);
    }

    /// <summary>
    /// Visits the main entity only to reuse its (first, second) tuple, and gives the distinct node
    /// the position of the whole context.
    /// </summary>
    public override IASTNode VisitDistinctEntity(FormulaParser.DistinctEntityContext context)
    {
        return new DistinctEntityASTNode(((SimpleEntityASTNode)Visit(context.mainEntity())).Value,
                        context.Start.StartIndex);
    }

    /// <summary>
    /// The operator becomes a node only when it sits directly under an aggregate operation rule,
    /// where it joins the operations list built by `AggregateResult`. Elsewhere it returns `null`,
    /// which the fold ignores.
    /// </summary>
    public override IASTNode? VisitMultiply_or_division(FormulaParser.Multiply_or_divisionContext context)
    {
        if (context.Parent is FormulaParser.AggrOperationContext)
        {
            return new OperationASTNode(new MathOperationPrimitiveASTNode(context.GetText(), context.Start.StartIndex), context.Start.StartIndex);
        }

        return null;
    }

    /// <summary>
    /// Same rule as multiply/division: an operator node only under an aggregate operation rule,
    /// otherwise `null`.
    /// </summary>
    public override IASTNode? VisitPlus_or_minus(FormulaParser.Plus_or_minusContext context)
    {
        if (context.Parent is FormulaParser.AggrOperationContext)
        {
            return new OperationASTNode(new MathOperationPrimitiveASTNode(context.GetText(), context.Start.StartIndex), context.Start.StartIndex);
        }

        return null;
    }

    /// <summary>
    /// Visits the labelled operands `l` and `r` directly, so the operator child is never visited.
    /// Its text is read here instead. For "a*b", `plus_or_minus()` is `null`, so the operator comes
    /// from `multiply_or_division()` and is "*".
    /// </summary>
    public override IASTNode VisitBinaryStatement(FormulaParser.BinaryStatementContext context)
    {
        var result = new OperationASTNode(new MathOperationExpressionASTNode(Visit(context.l),
                    Visit(context.r),
                    context.plus_or_minus()?.GetText() ?? context.multiply_or_division().GetText(),
                    context.Start.StartIndex), context.Start.StartIndex);

        return result;
    }

    /// <summary>
    /// Concatenation keeps its left and right operands, each already built by their own visits, and
    /// is wrapped as an operation so it can join operation lists.
    /// </summary>
    public override IASTNode VisitAmpersandExpr(FormulaParser.AmpersandExprContext context)
    {
        return new OperationASTNode(new AmpersandOperationASTNode(Visit(context.l), Visit(context.r),
                                context.Start.StartIndex),
                    context.Start.StartIndex);
    }

    /// <summary>
    /// The filter kind comes from the parent's identifier token. If its text contains "1", the
    /// result is a one-filter, otherwise a dollar filter. A different parent, or a missing token,
    /// also gives a dollar filter. The `true` flag marks the listed values as included. The `as`
    /// casts give `null` when a visit returns another node type.
    /// </summary>
    public override IASTNode VisitFilterWithIncludeValues(FormulaParser.FilterWithIncludeValuesContext context)
    {
        var identifiers = (context.Parent as FormulaParser.FiltersWithEntityAndIdentifiersContext)
            ?.ENTITY_WITH_SET_IDENTIFIERS()?.GetText();
        if (identifiers != null && identifiers.Contains("1"))
        {
            return new OneFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode,
                context.Start.StartIndex,
                new FilterValuesAstNode(true, Visit(context.arrayValues()) as ValuesASTNode,
                    context.Start.StartIndex));
        }

        return new DollarFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode,
            context.Start.StartIndex,
            new FilterValuesAstNode(true, Visit(context.arrayValues()) as ValuesASTNode,
                context.Start.StartIndex));
    }

    /// <summary>
    /// Mirror of the include case with the flag set to `false`, so the listed values are excluded.
    /// The same "1" test on the parent's identifier token chooses between the one-filter and the
    /// dollar filter.
    /// </summary>
    public override IASTNode VisitFilterWithExcludeValues(FormulaParser.FilterWithExcludeValuesContext context)
    {
        var identifiers = (context.Parent as FormulaParser.FiltersWithEntityAndIdentifiersContext)
            ?.ENTITY_WITH_SET_IDENTIFIERS()?.GetText();
        if (identifiers != null && identifiers.Contains("1"))
        {
            return new OneFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode,
                context.Start.StartIndex,
                new FilterValuesAstNode(false, Visit(context.arrayValues()) as ValuesASTNode,
                    context.Start.StartIndex));
        }

        return new DollarFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode,
            context.Start.StartIndex,
            new FilterValuesAstNode(false, Visit(context.arrayValues()) as ValuesASTNode,
                context.Start.StartIndex));
    }

    /// <summary>
    /// The operator visit returns the wrapper built in `VisitOperation` or `VisitIfOperation`, and
    /// the inner comparison operator is taken out of it. If the visit returns another node, the
    /// cast throws. A `null` from the `as` cast causes a null dereference.
    /// </summary>
    public override IASTNode VisitIfConditionExpr(FormulaParser.IfConditionExprContext context)
    {
        var operation = (CompareOperatorAstNode)(Visit(context.op) as OperationASTNode).Operation;
        return new CompareOperationAstNode(Visit(context.l), operation, Visit(context.r), context.Start.StartIndex);
    }
    
    public override IASTNode VisitIfConditionExprWithEntity(FormulaParser.IfConditionExprWithEntityContext context)
    {
        var operation = (CompareOperatorAstNode)(Visit(context.op) as OperationASTNode).Operation;
        return new CompareOperationAstNode(Visit(context.l), operation, Visit(context.r), context.Start.StartIndex);
    }

    /// <summary>
    /// A boolean function over an entity. The cast requires the main-entity visit to yield a simple
    /// entity.
    /// </summary>
    public override IASTNode VisitSimpleFunctionMainEntity(FormulaParser.SimpleFunctionMainEntityContext context)
    {
        return new BoolFunctionASTNode((SimpleEntityASTNode)Visit(context.mainEntity()), context.Start.StartIndex);
    }

    /// <summary>
    /// The same boolean function node, here built over an arbitrary secondary expression rather
    /// than an entity.
    /// </summary>
    public override IASTNode VisitSimpleFunctionStatement(FormulaParser.SimpleFunctionStatementContext context)
    {
        return new BoolFunctionASTNode(Visit(context.exprSecondary()), context.Start.StartIndex);
    }

    /// <summary>
    /// Upper-casing makes the keyword case-insensitive, so "true", "True" and "TRUE" all give the
    /// `True` constant. Any other text throws.
    /// </summary>
    public override IASTNode VisitConstants(FormulaParser.ConstantsContext context)
    {
        var firstText = context.CONSTANTS().GetText().ToUpper();
        return firstText switch
        {
            "NULL" => new ConstantsStatementASTNode(TypeConstantsASTNode.Null,
                context.Start.StartIndex),
            "TRUE" => new ConstantsStatementASTNode(TypeConstantsASTNode.True,
                context.Start.StartIndex),
            "FALSE" => new ConstantsStatementASTNode(TypeConstantsASTNode.False, context.Start.StartIndex),
            _ => throw new Exception("Error parse constants")
        };
    }

    /// <summary>
    /// A filter on an entity with no value list passes `null` as its values node. The one-filter or
    /// dollar-filter choice follows the same "1" test on the parent's token.
    /// </summary>
    public override IASTNode VisitFilterWithoutValues(FormulaParser.FilterWithoutValuesContext context)
    {
        var identifiers = (context.Parent as FormulaParser.FiltersWithEntityAndIdentifiersContext)
            ?.ENTITY_WITH_SET_IDENTIFIERS()?.GetText();
        if (identifiers != null && identifiers.Contains("1"))
        {
            return new OneFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode, context.Start.StartIndex,
                null);
        }

        return new DollarFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode, context.Start.StartIndex,
            null);
    }

    /// <summary>
    /// A filter made of identifiers alone carries no entity and no values. The kind depends only on
    /// whether the identifier text contains "1".
    /// </summary>
    public override IASTNode VisitFiltersOnlyIdentifiers(FormulaParser.FiltersOnlyIdentifiersContext context)
    {
        if (context.ONLY_SET_IDENTIFIERS().GetText().Contains("1"))
        {
            return new OneFilterASTNode(context.Start.StartIndex);
        }

        return new DollarFilterASTNode(context.Start.StartIndex);
    }

    /// <summary>
    /// Visits each value in source order. Results are not filtered, so a value whose visit returns
    /// `null` stays in the list as `null`.
    /// </summary>
    public override IASTNode VisitArrayValues(FormulaParser.ArrayValuesContext context)
    {
        return new ValuesASTNode(context.value()
            .Select(Visit)
            .ToList(), context.Start.StartIndex);
    }

    /// <summary>
    /// A single set entity is folded as itself, so it is wrapped into a one-item entities
    /// collection here, letting `VisitGroupFunc` cast to `EntitiesASTNode`. With two or more
    /// entities, `AggregateLiterals` and `AggregateCollectionAndNode` have already built the
    /// collection, and it passes through unchanged.
    /// </summary>
    public override IASTNode VisitGroupBy(FormulaParser.GroupByContext context)
    {
        var setEntity = VisitChildren(context);
        if (setEntity is SetEntityASTNode entity)
        {
            var result = new EntitiesASTNode(new[] { entity }, context.Start.StartIndex);
            return result;
        }

        return setEntity;
    }

    /// <summary>
    /// Without a group-by clause the total has no entities. With one, the `as` cast gives `null` if
    /// the group-by fold produced something other than an entities collection.
    /// </summary>
    public override IASTNode VisitGroupFunc(FormulaParser.GroupFuncContext context)
    {
        var childElements = context.groupBy() == null ? null : Visit(context.groupBy());

        if (childElements != null)
        {
            return new TotalASTNode(childElements as EntitiesASTNode, context.Start.StartIndex);
        }

        return new TotalASTNode(context.Start.StartIndex);
    }

    /// <summary>
    /// Folds the children of the inner `exprStatement` directly instead of visiting the
    /// `exprStatement` node itself. The negated operand is therefore whatever `AggregateResult`
    /// makes of those children.
    /// </summary>
    public override IASTNode VisitUnaryStatement(FormulaParser.UnaryStatementContext context)
    {
        return new UnaryNegativeOperatorAstNode(VisitChildren(context.exprStatement()), context.Start.StartIndex);
    }

    /// <summary>
    /// The false branch is optional and becomes `null` when absent. The condition and both branches
    /// keep their own start offsets, while the function node keeps the offset of the whole call.
    /// </summary>
    public override IASTNode VisitIfFunc(FormulaParser.IfFuncContext context)
    {
        var ifFalse = context.ifFalse() == null
            ? null
            : new IfResultASTNode(Visit(context.ifFalse()), context.ifFalse().Start.StartIndex);
        return new IfFuncASTNode(new IfConditionASTNode(Visit(context.@if()), context.@if().Start.StartIndex),
            new IfResultASTNode(Visit(context.ifTrue()), context.ifTrue().Start.StartIndex), ifFalse,
            context.Start.StartIndex);
    }

    /// <summary>
    /// The tokens are tested in the order NOT, OR, AND, so a context holding both NOT and OR
    /// becomes a NOT node. Every child is visited, including tokens and separators. Those return
    /// `null` and are dropped by the `Where`, so the argument list holds only real sub-conditions.
    /// With none of the three tokens, the children are folded normally.
    /// </summary>
    public override IASTNode VisitIf(FormulaParser.IfContext context)
    {
        if (context.NOT() != null && context.children.Count > 0)
        {
            var argumentsASTNode = new ArgumentsASTNode(context.children.Select(Visit).Where(x => x != null)
                    .ToList().AsReadOnly(),
                context.Start.StartIndex);

            return new NotIfASTNode(argumentsASTNode, context.Start.StartIndex);
        }

        if (context.OR() != null && context.children.Count > 0)
        {
            var argumentsASTNode = new ArgumentsASTNode(context.children.Select(Visit).Where(x => x != null)
                    .ToList().AsReadOnly(),
                context.Start.StartIndex);

            return new LogicOrExpressionASTNode(argumentsASTNode, context.Start.StartIndex);
        }

        if (context.AND() != null && context.children.Count > 0)
        {
            var argumentsASTNode = new ArgumentsASTNode(context.children.Select(Visit).Where(x => x != null)
                    .ToList().AsReadOnly(),
                context.Start.StartIndex);
            return new LogicAndExpressionASTNode(argumentsASTNode, context.Start.StartIndex);
        }

        return VisitChildren(context);
    }

    /// <summary>
    /// Without a nested `if`, this acts as a plain fold. Otherwise the nested condition is built by
    /// calling `VisitIf` directly and wrapped as a single argument. The logic kind is OR only when
    /// an OR token is present, and LogicAnd in every other case, including NOT or no operator.
    /// </summary>
    public override IASTNode VisitEmbeddedIf(FormulaParser.EmbeddedIfContext context)
    {
        var ifContext = context.@if();
        if (ifContext == null)
        {
            return VisitChildren(context);
        }

        var argsIf = new List<IASTNode> { VisitIf(context.@if()) };
        return new EmbeddedIfASTNode(ifContext.OR() != null ? LogicOperationsASTEnum.LogicOr : LogicOperationsASTEnum.LogicAnd,
            new ArgumentsASTNode(argsIf.AsReadOnly(), context.Start.StartIndex), context.Start.StartIndex);
    }

    /// <summary>
    /// Stores the function name from the `AGGR_FUNC` token, the statement built from
    /// `aggregateStat`, and the full source text of the call. The `as` cast yields `null` if that
    /// visit returns another node type.
    /// </summary>
    public override IASTNode VisitAggregateFunc(FormulaParser.AggregateFuncContext context)
    {
        return new AggregationFunctionASTNode(context.aggregateBegin().AGGR_FUNC().GetText(),
            Visit(context.aggregateStat()) as AggregateStatementASTNode, context.GetText(),
            context.Start.StartIndex);
    }

    /// <summary>
    /// The arguments child is optional, but one entity child (with distinct, or a field) must
    /// exist. `First` throws when there is none. With arguments present, their folded collection is
    /// cast to `AggregateStatementsASTNode`, and `null` results if the fold built something else.
    /// </summary>
    public override IASTNode VisitAggrStat(FormulaParser.AggrStatContext context)
    {
        var aggrArgs = context.children.FirstOrDefault(x => x is FormulaParser.AggrArgsContext);

        var entity =
            Visit(context.children.First(x => x is FormulaParser.EntityWithDistinctContext or FormulaParser.EntityFieldContext)) as
                EntityASTNode;

        var aggrArgsTyped = aggrArgs == null ? null : Visit(aggrArgs);

        if (aggrArgsTyped != null)
        {
            return new AggregateStatementWithFuncASTNode(aggrArgsTyped as AggregateStatementsASTNode, entity,
                context.Start.StartIndex);
        }

        return new AggregateStatementWithFuncASTNode(entity, context.Start.StartIndex);
    }

    /// <summary>
    /// The aggregate operation's children are folded, and only an `OperationsASTNode` result is
    /// kept, through the `as` cast.
    /// </summary>
    public override IASTNode VisitAggrOp(FormulaParser.AggrOpContext context)
    {
        return new AggregateStatementWithOperationsASTNode(
            VisitChildren(context) as OperationsASTNode, context.Start.StartIndex);
    }

    /// <summary>
    /// A lone operation from the secondary expression is wrapped into a one-item operations list,
    /// so the statement always receives a collection. Any other non-null result is hard-cast and
    /// throws if it is not `OperationsASTNode`. Each listed entity is built from its two strings
    /// but takes the start offset of the whole context, not its own.
    /// </summary>
    public override IASTNode VisitAggrGardeBexFunc(GardeBexFuncParser context)
    {
        var exprSecondary = Visit(context.exprSecondary());
        var entities = context.simpleEntity()
            .Select(s => new SimpleEntityASTNode((s.@string()[0].GetText(), s.@string()[1].GetText()),
                context.Start.StartIndex)).ToList();
        return new AggrGardeBexStatementASTNode(
            exprSecondary is OperationASTNode oper
                ? new OperationsASTNode(new List<OperationASTNode>() { oper }, context.Start.StartIndex)
                : (OperationsASTNode)exprSecondary,
            entities,
            context.Start.StartIndex);
    }

    /// <summary>
    /// The same optional-arguments pattern as `VisitAggrStat`. Here the casts are explicit, so a
    /// visit returning another node type throws instead of giving `null`.
    /// </summary>
    public override IASTNode VisitAggrGardeBexFuncStat(GardeBexFuncStatParser context)
    {
        var aggrArgs = context.children.FirstOrDefault(x => x is FormulaParser.AggrArgsContext);

        var aggrArgsTyped = aggrArgs == null ? null : Visit(aggrArgs);

        if (aggrArgsTyped != null)
        {
            return new AggregateStatementWithAggrGardeBexAstNode((AggregateStatementsASTNode)aggrArgsTyped,
                (AggrGardeBexStatementASTNode)Visit(context.aggrGardeBexFunc()),
                context.Start.StartIndex);
        }

        return new AggregateStatementWithAggrGardeBexAstNode(
            (AggrGardeBexStatementASTNode)Visit(context.aggrGardeBexFunc()),
            context.Start.StartIndex);
    }

    /// <summary>
    /// Wrapping the embedded statement as an operation lets `AggregateResult` append it to a
    /// surrounding operations list. `VisitEmbeddedExpr` below returns the bare embedded node
    /// instead.
    /// </summary>
    public override IASTNode VisitEmbeddedAggrElement(FormulaParser.EmbeddedAggrElementContext context)
    {
        var embeddedNode =
            new EmbeddedStatementASTNode(VisitChildren(context), context.Start.StartIndex);
        return new OperationASTNode(embeddedNode, context.Start.StartIndex);
    }

    public override IASTNode VisitEmbeddedExpr(FormulaParser.EmbeddedExprContext context)
    {
        return new EmbeddedStatementASTNode(VisitChildren(context), context.Start.StartIndex);
    }

    /// <summary>
    /// Keeps the raw variable text and tags it as a constant variable. The name is computed by
    /// `VariableHelper.GetNameVariable` from the same text.
    /// </summary>
    public override IASTNode VisitVariableConstant(FormulaParser.VariableConstantContext context)
    {
        return new VariableExpressionASTNode(context.GetText() ??
                                             throw new InvalidOperationException(
                                                 "Error with parsing variable"),
            ExpressionASTNodeEnum.VariableConstant,
            ZaldeTec.Core.Infrastructure.Helpers.Formulas.VariableHelper.GetNameVariable(context.GetText()),
            context.Start.StartIndex);
    }

    /// <summary>
    /// Same shape as the constant variable, but tagged as a text variable.
    /// </summary>
    public override IASTNode VisitVariableText(FormulaParser.VariableTextContext context)
    {
        return new VariableExpressionASTNode(context.GetText() ??
                                             throw new InvalidOperationException(
                                                 "Error with parsing variable"),
            ExpressionASTNodeEnum.VariableText,
            ZaldeTec.Core.Infrastructure.Helpers.Formulas.VariableHelper.GetNameVariable(context.GetText()),
            context.Start.StartIndex);
    }

    /// <summary>
    /// The entity is rebuilt from the two strings of `simpleEntity` rather than visited. The full
    /// call text is stored alongside it.
    /// </summary>
    public override IASTNode VisitGetSelectedCount(FormulaParser.GetSelectedCountContext context)
    {
        var result = new SimpleEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                context.simpleEntity().@string()[1].GetText()),
            context.Start.StartIndex);
        return new GetSelectedCountExpressionAstNode(result, context.GetText(), context.Start.StartIndex);
    }

    /// <summary>
    /// Both the field name and the numeric position are optional. `int.TryParse` on a missing `DEC`
    /// token, which gives `null` text, or on a number too large for `int`, returns `false`, so the
    /// position is `null`. "3" gives 3.
    /// </summary>
    public override IASTNode VisitGetFieldSelection(FormulaParser.GetFieldSelectionContext context)
    {
        var simpleEntity = new SimpleEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                context.simpleEntity().@string()[1].GetText()),
            context.Start.StartIndex);

        var fieldName = context.@string()?.GetText();
        var position = int.TryParse(context.DEC()?.GetText(), out var position1) ? position1 : (int?)null;

        return new GetFieldSelectionExpressionAstNode(simpleEntity, fieldName, position, context.GetText(),
            context.Start.StartIndex);
    }

    /// <summary>
    /// Takes one to three arguments: value, then width, then step. With two arguments, for example,
    /// the width is the second and the step is `null`. The step is read only when there are exactly
    /// three.
    /// </summary>
    public override IASTNode VisitMathFloor(FormulaParser.MathFloorContext context)
    {
        var count = context.exprStatement().Length;

        var value = Visit(context.exprStatement().First());

        var width = count >= 2 ? Visit(context.exprStatement()[1]) : null;

        var step = count == 3 ? Visit(context.exprStatement().Last()) : null;

        return new MathFloorExpressionAstNode(value, width, step, context.Start.StartIndex);
    }

    /// <summary>
    /// Same argument layout as floor: value, optional width, and a step only when there are exactly
    /// three arguments.
    /// </summary>
    public override IASTNode VisitMathCeil(FormulaParser.MathCeilContext context)
    {
        var count = context.exprStatement().Length;

        var value = Visit(context.exprStatement().First());

        var width = count >= 2 ? Visit(context.exprStatement()[1]) : null;

        var step = count == 3 ? Visit(context.exprStatement().Last()) : null;

        return new MathCeilExpressionAstNode(value, width, step, context.Start.StartIndex);
    }

    /// <summary>
    /// Same argument layout as floor and ceil.
    /// </summary>
    public override IASTNode VisitMathRound(FormulaParser.MathRoundContext context)
    {
        var count = context.exprStatement().Length;

        var value = Visit(context.exprStatement().First());

        var width = count >= 2 ? Visit(context.exprStatement()[1]) : null;

        var step = count == 3 ? Visit(context.exprStatement().Last()) : null;

        return new MathRoundExpressionAstNode(value, width, step, context.Start.StartIndex);
    }

    /// <summary>
    /// Requires two arguments, left and right. Fewer would throw on the index.
    /// </summary>
    public override IASTNode VisitMathMod(FormulaParser.MathModContext context)
    {
        var left = Visit(context.exprStatement()[0]);
        var right = Visit(context.exprStatement()[1]);
        return new MathModExpressionAstNode(left, right, context.Start.StartIndex);
    }

    /// <summary>
    /// Absolute value of a single argument.
    /// </summary>
    public override IASTNode VisitMathFabs(FormulaParser.MathFabsContext context)
    {
        return new MathFabsExpressionAstNode(Visit(context.exprStatement()), context.Start.StartIndex);
    }

    /// <summary>
    /// Called by `VisitChildren` once per child, with the result built so far (`null` before the
    /// first child) and that child's result. For the children `"a" , "b"`: the first string is kept
    /// as is, the comma token returns `null` and leaves the aggregate unchanged, and the second
    /// string of the same type yields `ValuesASTNode[a, b]`. When the aggregate is set but no case
    /// below matches, the accumulated value is replaced by `nextResult`.
    /// </summary>
    protected override IASTNode AggregateResult(IASTNode aggregate, IASTNode nextResult)
    {
        if (aggregate != null && nextResult != null)
        {
            switch (aggregate.Type)
            {
                case TypeASTNodeEnum.Collection:
                    return AggregateCollectionAndNode(aggregate, nextResult);

                case TypeASTNodeEnum.Primitive:
                    if (nextResult.Type == TypeASTNodeEnum.Primitive)
                    {
                        return AggregateLiterals(aggregate, nextResult);
                    }

                    if (nextResult.Type == TypeASTNodeEnum.Expression && nextResult is OperationASTNode expressionOperation)
                    {
                        // A primitive followed by an operation becomes a two-item operations list,
                        // with the primitive wrapped as an operation and the position taken from
                        // the primitive.
                        return new OperationsASTNode(new OperationASTNode[] { new(aggregate, aggregate.StartPositionSymbol), expressionOperation }, aggregate.StartPositionSymbol);
                    }

                    break;

                case TypeASTNodeEnum.Statement:
                    return AggregateStatements(aggregate, nextResult);

                case TypeASTNodeEnum.Expression:
                    return AggregateExpressions(aggregate, nextResult);
            }

            return nextResult;
        }
        else if (nextResult != null && nextResult.Type == TypeASTNodeEnum.Statement && nextResult is FilterASTNode or GroupASTNode)
        {
            return new AggregateStatementsASTNode(new[] { (PartAggregateStatementASTNode)nextResult }, nextResult.StartPositionSymbol);
        }

        return aggregate ?? nextResult;
    }

    /// <summary>
    /// Appends `right` to an existing collection node by copying its items into a new list and
    /// building a new node. The new position is the sum of the items' start offsets, so items at 0,
    /// 4 and 9 give 13. Combinations not handled below return `left` and drop `right`.
    /// </summary>
    private IASTNode AggregateCollectionAndNode([NotNull] IASTNode left, [NotNull] IASTNode right)
    {
        switch (right.Type)
        {
            case TypeASTNodeEnum.Expression:
                if (right is OperationASTNode operation && left is OperationsASTNode operations)
                {
                    var items = operations.Items.ToList();
                    items.Add(operation);

                    return new OperationsASTNode(
                        items.AsReadOnly(),
                        items.Select(s => s.StartPositionSymbol).Sum());
                }

                // An AND or OR expression joins an arguments collection as one item. Against any
                // other collection, it forms a new pair with that collection as the first
                // argument.
                if (right is LogicAndExpressionASTNode or LogicOrExpressionASTNode && left is ArgumentsASTNode argsCollection)
                {
                    var items = argsCollection.Items.ToList();
                    items.Add(right);

                    return new ArgumentsASTNode(
                        items,
                        items.Select(s => s.StartPositionSymbol).Sum());
                }
                else if (right is LogicAndExpressionASTNode or LogicOrExpressionASTNode)
                {
                    return new ArgumentsASTNode(new[] { left, right }, left.StartPositionSymbol + right.StartPositionSymbol);
                }

                if (left is ArgumentsASTNode args)
                {
                    var items = args.Items.ToList();
                    items.Add(right);

                    return new ArgumentsASTNode(
                        items.AsReadOnly(),
                        items.Select(s => s.StartPositionSymbol).Sum());
                }
                break;

            case TypeASTNodeEnum.Collection:
                // A nested collection is wrapped as a single operation before joining an
                // operations list.
                if (left is OperationsASTNode leftOperationASTNode)
                {
                    var items = leftOperationASTNode.Items.ToList();
                    items.Add(new OperationASTNode(right, right.StartPositionSymbol));

                    return new OperationsASTNode(
                        items,
                        items.Select(s => s.StartPositionSymbol).Sum());
                }

                break;


            case TypeASTNodeEnum.Statement:
                // A statement joining aggregate statements is hard-cast to a part statement and
                // throws if it is not one. A statement joining an operations list is wrapped as an
                // operation.
                if (left is AggregateStatementsASTNode aggrWithFunc)
                {
                    var items = aggrWithFunc.Items.ToList();
                    items.Add((PartAggregateStatementASTNode)right);

                    return new AggregateStatementsASTNode(
                        items,
                        items.Select(s => s.StartPositionSymbol).Sum());
                }
                else if (left is OperationsASTNode aggrWithOperations)
                {
                    var items = aggrWithOperations.Items.ToList();
                    items.Add(new OperationASTNode(right, right.StartPositionSymbol));
                    return new OperationsASTNode(
                        items,
                        items.Select(s => s.StartPositionSymbol).Sum());
                }

                break;
            case TypeASTNodeEnum.Primitive:
                // Entities accept only set entities, and the cast throws otherwise. Values accept
                // any primitive. Operations take the primitive wrapped as an operation.
                if (left is EntitiesASTNode entities)
                {
                    var items = entities.Items.ToList();
                    items.Add((SetEntityASTNode)right);

                    return new EntitiesASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
                }
                else if (left is ValuesASTNode values)
                {
                    var items = values.Items.ToList();
                    items.Add(right);

                    return new ValuesASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
                }
                else if (left is OperationsASTNode operationsLeft)
                {
                    var items = operationsLeft.Items.ToList();
                    items.Add(new OperationASTNode(right, right.StartPositionSymbol));

                    return new OperationsASTNode(
                        items,
                        items.Select(s => s.StartPositionSymbol).Sum());
                }

                break;
        }

        return left;
    }

    /// <summary>
    /// Pairs two adjacent primitives only when their runtime types match: set entities become an
    /// entities collection, and strings or numbers become a values collection, positioned at the
    /// left item. Mixed types, such as a string followed by a number, return `left`.
    /// </summary>
    private static IASTNode AggregateLiterals([NotNull] IASTNode left, [NotNull] IASTNode right)
    {
        if (left.GetType() == right.GetType())
        {
            switch (left)
            {
                case SetEntityASTNode node:
                    return new EntitiesASTNode(new[] { node, (SetEntityASTNode)right }, node.StartPositionSymbol);

                case StringASTNode stringASTNode:
                    return new ValuesASTNode(new[] { stringASTNode, (StringASTNode)right },
                        stringASTNode.StartPositionSymbol);

                case NumberASTNode number:
                    return new ValuesASTNode(new[] { number, (NumberASTNode)right }, number.StartPositionSymbol);
            }
        }

        return left;
    }

    /// <summary>
    /// Builds or extends the sequence of aggregate statement parts, or turns a statement followed
    /// by operations into an operations list. Unmatched pairs return `left`.
    /// </summary>
    private static IASTNode AggregateStatements([NotNull] IASTNode left, [NotNull] IASTNode right)
    {
        if ((right is FilterASTNode or GroupASTNode) && (left is FilterASTNode or GroupASTNode or AggregateStatementWithAggrGardeBexAstNode))
        {
            return new AggregateStatementsASTNode(new[] { (PartAggregateStatementASTNode)left, (PartAggregateStatementASTNode)right },
                left.StartPositionSymbol + right.StartPositionSymbol);
        }

        // The collection initializer appends `left` after `right`'s items, so `left` f1 with
        // `right` [f2, f3] gives [f2, f3, f1]. The position sums only `right`'s items.
        if (right is AggregateStatementsASTNode aggraggregateStatementsASTNode && left is PartAggregateStatementASTNode partAggregateStatementASTNode)
        {
            return new AggregateStatementsASTNode(new List<PartAggregateStatementASTNode>(aggraggregateStatementsASTNode.Items) { partAggregateStatementASTNode },
                aggraggregateStatementsASTNode.Items.Select(s => s.StartPositionSymbol).Sum());
        }

        // The statement is wrapped as the first operation, and the operation or operations that
        // follow are placed after it.
        if (right is OperationASTNode operation)
        {
            var items = new List<OperationASTNode> { new OperationASTNode(left, left.StartPositionSymbol) };
            items.Add(operation);
            return new OperationsASTNode(
                items.AsReadOnly(),
                items.Select(s => s.StartPositionSymbol).Sum());
        }

        if (right is OperationsASTNode operations)
        {
            var items = new List<OperationASTNode> { new OperationASTNode(left, left.StartPositionSymbol) };
            items.AddRange(operations.Items);
            return new OperationsASTNode(
                items.AsReadOnly(),
                items.Select(s => s.StartPositionSymbol).Sum());
        }

        return left;
    }

    /// <summary>
    /// Two operations become an operations list. Any other pair of expressions becomes a two-item
    /// arguments list. Both positions are the sum of the two start offsets.
    /// </summary>
    private static IASTNode AggregateExpressions([NotNull] IASTNode left, [NotNull] IASTNode right)
    {
        if (left.GetType() == right.GetType() && left is OperationASTNode node)
        {
            return new OperationsASTNode(new OperationASTNode[] { node, (OperationASTNode)right },
                left.StartPositionSymbol + right.StartPositionSymbol);
        }

        return new ArgumentsASTNode(new[] { left, right }, left.StartPositionSymbol + right.StartPositionSymbol);
    }

    /// <summary>
    /// Uses the first input as the text and the last as the quantity. With a single input, both
    /// indexes select the same element.
    /// </summary>
    public override IASTNode VisitStringLeft(FormulaParser.StringLeftContext context)
    {
        var linesText = Visit(context.stringInput()[0]);

        var quantity = Visit(context.stringInput()[^1]);

        return new StringLeftExpressionAstNode(linesText, quantity, context.Start.StartIndex);
    }

    /// <summary>
    /// Same text-and-quantity layout as `VisitStringLeft`, taking the characters from the right.
    /// </summary>
    public override IASTNode VisitStringRight(FormulaParser.StringRightContext context)
    {
        var linesText = Visit(context.stringInput()[0]);

        var quantity = Visit(context.stringInput()[^1]);

        return new StringRightExpressionAstNode(linesText, quantity, context.Start.StartIndex);
    }

    /// <summary>
    /// Source and offset are required. The width is read only when there are more than two inputs,
    /// and is `null` otherwise.
    /// </summary>
    public override IASTNode VisitStringMid(FormulaParser.StringMidContext context)
    {
        var count = context.stringInput().Length;

        var source = Visit(context.stringInput()[0]);

        var offset = Visit(context.stringInput()[1]);

        var width = count > 2 ? Visit(context.stringInput()[2]) : null;

        return new StringMidExpressionAstNode(source, offset, width, context.Start.StartIndex);
    }

    /// <summary>
    /// Ltrim and the single-argument string functions below all visit their one input and wrap it
    /// in the matching node.
    /// </summary>
    public override IASTNode VisitStringLtrim(FormulaParser.StringLtrimContext context)
    {
        return new StringLtrimExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    public override IASTNode VisitStringRtrim(FormulaParser.StringRtrimContext context)
    {
        return new StringRtrimExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    public override IASTNode VisitStringTrim(FormulaParser.StringTrimContext context)
    {
        return new StringTrimExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    public override IASTNode VisitStringUpper(FormulaParser.StringUpperContext context)
    {
        return new StringUpperExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    public override IASTNode VisitStringLower(FormulaParser.StringLowerContext context)
    {
        return new StringLowerExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    public override IASTNode VisitStringCapitalize(FormulaParser.StringCapitalizeContext context)
    {
        return new StringCapitalizeExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    public override IASTNode VisitStringLen(FormulaParser.StringLenContext context)
    {
        return new StringLenExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);
    }

    /// <summary>
    /// Source, search value and replacement are all required. Fewer than three inputs would throw
    /// on the index.
    /// </summary>
    public override IASTNode VisitStringReplace(FormulaParser.StringReplaceContext context)
    {
        var source = Visit(context.stringInput()[0]);
        var searchingValue = Visit(context.stringInput()[1]);
        var valueToReplace = Visit(context.stringInput()[2]);

        return new StringReplaceExpressionAstNode(source, searchingValue, valueToReplace, context.Start.StartIndex);
    }

    /// <summary>
    /// Source and search field are required. The third input is read only when present, and is
    /// `null` otherwise.
    /// </summary>
    public override IASTNode VisitStringSubfield(FormulaParser.StringSubfieldContext context)
    {
        var count = context.stringInput().Length;

        var source = Visit(context.stringInput()[0]);
        var serarchField = Visit(context.stringInput()[1]);
        var field = count > 2 ? Visit(context.stringInput()[2]) : null;

        return new StringSubfieldExpressionAstNode(source, serarchField, field, context.Start.StartIndex);
    }
}
