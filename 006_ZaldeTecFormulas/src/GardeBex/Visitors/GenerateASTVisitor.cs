/*
 * Turns an ANTLR parse tree for the formula grammar into AST nodes. Each Visit override maps one
 * grammar rule context to a node and records `context.Start.StartIndex` as that node's source
 * position. Rules without an override fall back to VisitChildren, which folds the child results
 * pairwise through the AggregateResult override. AggregateResult and its helpers build list nodes
 * (operations, arguments, entities, values, aggregate statements) by appending one child result at
 * a time. A few visitors choose which node to build by looking at the parent context or at
 * identifier token text. The class holds no fields, so every call builds new nodes from the
 * context it is given.
 */
using System.Globalization;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.AST;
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
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.BaseParser;
using BaseASTNode = ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using static ZaldeTec.Formulas.GardeBex.BaseParser.FormulaParser;

namespace ZaldeTec.Formulas.GardeBex.Visitors;

/// <summary>
/// The generic argument means every visit returns an IASTNode or null. A null child result is
/// skipped during folding because AggregateResult keeps the running aggregate whenever the next
/// result is null.
/// </summary>
internal sealed class GenerateASTVisitor : FormulaParserBaseVisitor<BaseASTNode.IASTNode>
{
    /// <summary>
    /// Wraps whatever the folded children produced in a single OperationASTNode. The position comes
    /// from `SourceInterval.a`, the index of the first token, whereas the other visitors record the
    /// character offset `Start.StartIndex`.
    /// </summary>
    private BaseASTNode.IASTNode? CastToOperation(IRuleNode context) =>
        new OperationASTNode(VisitChildren(context), ((ISyntaxTree)context).SourceInterval.a);

    /// <summary>
    /// The text is stored exactly as the parser matched it, so any delimiters that belong to the
    /// grammar's string token are kept.
    /// </summary>
    public override BaseASTNode.IASTNode? VisitString(StringContext context) =>
        new StringASTNode(context.GetText(), context.Start.StartIndex);

    /// <summary>
    /// A negative literal becomes a unary minus over its absolute value, so the tree never holds a
    /// negative NumberASTNode. For example, "-2.5" becomes UnaryNegative(Number 2.5).
    /// </summary>
    public override BaseASTNode.IASTNode? VisitNumber(NumberContext context)
    {
        // NumberStyles.Any with InvariantCulture accepts a sign, an exponent and thousands
        // separators, and always reads "." as the decimal point, whatever the machine's locale.
        if (!double.TryParse(context.GetText(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
        {
            throw new Exception("Error with parsing double value");
        }

        // double.IsNegative is also true for -0.0, so "-0" becomes UnaryNegative(Number 0).
        return double.IsNegative(value)
            ? new UnaryNegativeOperatorAstNode(
                new NumberASTNode(Math.Abs(value), context.Start.StartIndex),
                context.Start.StartIndex)
            : new NumberASTNode(value, context.Start.StartIndex);
    }

    /// <summary>
    /// The comparison operator text is wrapped in an OperationASTNode. VisitIfConditionExpr and
    /// VisitIfConditionExprWithEntity unwrap it by casting `.Operation` back to
    /// CompareOperatorAstNode, so the two sides must change together.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIfOperation(IfOperationContext context) =>
        new OperationASTNode(new CompareOperatorAstNode(context.GetText(),
            context.Start.StartIndex), context.Start.StartIndex);

    /// <summary>
    /// A simpleEntity has at least two string children: the first and second form the name pair.
    /// Indexing throws if fewer are present.
    /// </summary>
    public override BaseASTNode.IASTNode VisitSetEntity(SetEntityContext context) =>
        new SetEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                context.simpleEntity().@string()[1].GetText()),
            context.Start.StartIndex);

    /// <summary>
    /// This builds the same name pair as VisitSetEntity, but wraps it in a SimpleEntityASTNode.
    /// VisitDistinctEntity and VisitSimpleFunctionMainEntity rely on that node type.
    /// </summary>
    public override BaseASTNode.IASTNode VisitMainEntity(MainEntityContext context) =>
        new SimpleEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                context.simpleEntity().@string()[1].GetText()),
            context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitSimpleStatement(SimpleStatementContext context) =>
        CastToOperation(context);

    /// <summary>
    /// Relies on VisitMainEntity returning a SimpleEntityASTNode. The direct cast throws
    /// InvalidCastException if mainEntity ever resolves to another node type.
    /// </summary>
    public override BaseASTNode.IASTNode? VisitDistinctEntity(DistinctEntityContext context) =>
        new DistinctEntityASTNode(
            ((SimpleEntityASTNode)Visit(context.mainEntity())!).Value,
            context.Start.StartIndex);

    /// <summary>
    /// Produces a standalone operator node only when the direct parent is an AggrOperationContext.
    /// Anywhere else it returns null, which folding ignores. This is why VisitBinaryStatement reads
    /// the operator text itself instead of visiting it.
    /// </summary>
    public override BaseASTNode.IASTNode? VisitMultiply_or_division(Multiply_or_divisionContext context)
    {
        // Only the immediate parent is inspected, not any higher ancestor.
        IParseTree? exprStatement = context.Parent;

        return exprStatement is not AggrOperationContext
            ? null
            : new OperationASTNode(new MathOperationPrimitiveASTNode(
                    context.GetText(), context.Start.StartIndex),
                context.Start.StartIndex);
    }

    /// <summary>
    /// Same rule as VisitMultiply_or_division: an operator node is returned only inside an
    /// AggrOperationContext, and null otherwise.
    /// </summary>
    public override BaseASTNode.IASTNode? VisitPlus_or_minus(Plus_or_minusContext context)
    {
        IParseTree? exprStatement = context.Parent;

        return exprStatement is not AggrOperationContext
            ? null
            : new OperationASTNode(new MathOperationPrimitiveASTNode(
                    context.GetText(), context.Start.StartIndex),
                context.Start.StartIndex);
    }

    /// <summary>
    /// Operands come from the labelled `l` and `r` children. For the operator, plus_or_minus is
    /// tried first and multiply_or_division is the fallback; for "a*b", plus_or_minus() is null, so
    /// "*" is used.
    /// </summary>
    public override BaseASTNode.IASTNode VisitBinaryStatement(BinaryStatementContext context) =>
        new OperationASTNode(new MathOperationExpressionASTNode(Visit(context.l)!, Visit(context.r)!,
                context.plus_or_minus()?.GetText() ?? context.multiply_or_division().GetText(),
                context.Start.StartIndex),
            context.Start.StartIndex);

    /// <summary>
    /// The interval is always the left operand and the main entity the right one. The operator text
    /// is taken from plus_or_minus.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIntervalPlusMinus(IntervalPlusMinusContext context) =>
        new OperationASTNode(new MathOperationExpressionASTNode(Visit(context.interval())!,
                Visit(context.mainEntity())!,
                context.plus_or_minus()?.GetText() ?? context.plus_or_minus().GetText(),
                context.Start.StartIndex),
            context.Start.StartIndex);

    /// <summary>
    /// Both operands come from the labelled children, and the node is wrapped as an operation like
    /// the other binary forms.
    /// </summary>
    public override BaseASTNode.IASTNode VisitAmpersandExpr(AmpersandExprContext context) =>
        new OperationASTNode(new AmpersandOperationASTNode(Visit(context.l)!, Visit(context.r)!,
                context.Start.StartIndex),
            context.Start.StartIndex);

    /// <summary>
    /// A OneFilterASTNode is built when the parent is a FiltersWithEntityAndIdentifiersContext
    /// whose ENTITY_WITH_SET_IDENTIFIERS text contains the character "1". Any other parent, a
    /// missing token, or text without "1" gives a DollarFilterASTNode. The `true` flag marks the
    /// values as included. `is var filter` always matches and only serves to bind the text.
    /// </summary>
    public override BaseASTNode.IASTNode VisitFilterWithIncludeValues(FilterWithIncludeValuesContext context) =>
        (context.Parent as FiltersWithEntityAndIdentifiersContext)?.ENTITY_WITH_SET_IDENTIFIERS()?.GetText()
        is var filter
        && filter != null && filter.Contains("1")
            ? new OneFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode, context.Start.StartIndex,
                new FilterValuesAstNode(true,
                    Visit(context.arrayValues()) as
                        ValuesASTNode, context.Start.StartIndex))
            : new DollarFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode,
                context.Start.StartIndex,
                new FilterValuesAstNode(true,
                    Visit(context.arrayValues()) as ValuesASTNode, context.Start.StartIndex));

    /// <summary>
    /// This has the same OneFilter or DollarFilter choice as VisitFilterWithIncludeValues. The only
    /// difference is the `false` flag, which marks the listed values as excluded.
    /// </summary>
    public override BaseASTNode.IASTNode VisitFilterWithExcludeValues(FilterWithExcludeValuesContext context) =>
        (context.Parent as FiltersWithEntityAndIdentifiersContext)?.ENTITY_WITH_SET_IDENTIFIERS()?.GetText()
        is var filter
        && filter != null && filter.Contains("1")
            ? new OneFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode, context.Start.StartIndex,
                new FilterValuesAstNode(false,
                    Visit(context.arrayValues()) as
                        ValuesASTNode, context.Start.StartIndex))
            : new DollarFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode,
                context.Start.StartIndex,
                new FilterValuesAstNode(false,
                    Visit(context.arrayValues()) as ValuesASTNode, context.Start.StartIndex));

    /// <summary>
    /// `op` must visit to an OperationASTNode wrapping a CompareOperatorAstNode, as
    /// VisitIfOperation produces. Otherwise the `!` or the cast fails at run time. Either side may
    /// still be null if its subtree yields nothing.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIfConditionExpr(IfConditionExprContext context)
    {
        var compare = (CompareOperatorAstNode)(Visit(context.op) as OperationASTNode)!.Operation;

        return new CompareOperationAstNode(Visit(context.l), compare, Visit(context.r), context.Start.StartIndex);
    }

    /// <summary>
    /// This does the same unwrapping of the comparison operator as VisitIfConditionExpr, but for
    /// the rule variant where one side is an entity.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIfConditionExprWithEntity(IfConditionExprWithEntityContext context)
    {
        var compare = (CompareOperatorAstNode)(Visit(context.op) as OperationASTNode)!.Operation;

        return new CompareOperationAstNode(Visit(context.l), compare, Visit(context.r), context.Start.StartIndex);
    }

    /// <summary>
    /// Casts directly to SimpleEntityASTNode, so it depends on VisitMainEntity's return type.
    /// </summary>
    public override BaseASTNode.IASTNode VisitSimpleFunctionMainEntity(SimpleFunctionMainEntityContext context) =>
        new BoolFunctionASTNode((SimpleEntityASTNode)Visit(context.mainEntity())!, context.Start.StartIndex);

    /// <summary>
    /// Unlike the main-entity variant, the argument here is passed without a cast and may be any
    /// node or null.
    /// </summary>
    public override BaseASTNode.IASTNode VisitSimpleFunctionStatement(SimpleFunctionStatementContext context) =>
        new BoolFunctionASTNode(Visit(context.exprSecondary()), context.Start.StartIndex);

    /// <summary>
    /// Matching ignores case because the token text is upper-cased first, so "true", "True" and
    /// "TRUE" all give the True constant. Any other text throws.
    /// </summary>
    public override BaseASTNode.IASTNode VisitConstants(ConstantsContext context) =>
        context.CONSTANTS().GetText().ToUpper() switch
        {
            "NULL" => new ConstantsStatementASTNode(ConstantsStatementASTNode.TypeConstantsASTNode.Null,
                context.Start.StartIndex),
            "TRUE" => new ConstantsStatementASTNode(ConstantsStatementASTNode.TypeConstantsASTNode.True,
                context.Start.StartIndex),
            "FALSE" => new ConstantsStatementASTNode(ConstantsStatementASTNode.TypeConstantsASTNode.False,
                context.Start.StartIndex),
            _ => throw new Exception("Error parse constants")
        };

    /// <summary>
    /// This makes the same "1" check on the parent's identifier token as the value-filter visitors.
    /// It passes null instead of a values node because this rule form has no value list.
    /// </summary>
    public override BaseASTNode.IASTNode VisitFilterWithoutValues(FilterWithoutValuesContext context) =>
        (context.Parent as FiltersWithEntityAndIdentifiersContext)?.ENTITY_WITH_SET_IDENTIFIERS()?.GetText()
        is var filter
        && filter != null && filter.Contains("1")
            ? new OneFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode, context.Start.StartIndex, null)
            : new DollarFilterASTNode(Visit(context.setEntity()) as SetEntityASTNode, context.Start.StartIndex,
                null);

    /// <summary>
    /// This checks the same "1" character as the entity filters, but in the ONLY_SET_IDENTIFIERS
    /// token. It uses the constructors that take no entity.
    /// </summary>
    public override BaseASTNode.IASTNode VisitFiltersOnlyIdentifiers(FiltersOnlyIdentifiersContext context) =>
        context.ONLY_SET_IDENTIFIERS().GetText().Contains("1")
            ? new OneFilterASTNode(context.Start.StartIndex)
            : new DollarFilterASTNode(context.Start.StartIndex);

    /// <summary>
    /// Each value is visited in source order. A null result is kept in the list rather than
    /// filtered out.
    /// </summary>
    public override BaseASTNode.IASTNode VisitArrayValues(ArrayValuesContext context) =>
        new ValuesASTNode(context.value().Select(Visit).ToList(), context.Start.StartIndex);

    /// <summary>
    /// When a group-by holds a single set entity, the fold returns it bare, so it is wrapped here
    /// in a one-item EntitiesASTNode. A null result, or a list already built by AggregateResult, is
    /// returned unchanged.
    /// </summary>
    public override BaseASTNode.IASTNode VisitGroupBy(GroupByContext context)
    {
        BaseASTNode.IASTNode? entities = VisitChildren(context);

        if (entities is not SetEntityASTNode entity)
        {
            return entities;
        }

        BaseASTNode.IASTNode node = new EntitiesASTNode([entity], context.Start.StartIndex);

        return node;
    }

    /// <summary>
    /// With a groupBy, its result is passed through an `as` cast to EntitiesASTNode, so any other
    /// node type arrives as null. Without a groupBy, the constructor that takes no entities is
    /// used.
    /// </summary>
    public override BaseASTNode.IASTNode VisitGroupFunc(GroupFuncContext context)
    {
        BaseASTNode.IASTNode? entities = context.groupBy() == null ? null : Visit(context.groupBy());

        return entities != null
            ? new TotalASTNode(entities as EntitiesASTNode, context.Start.StartIndex)
            : new TotalASTNode(context.Start.StartIndex);
    }

    /// <summary>
    /// Only the exprStatement child is folded, so the minus token itself never reaches the operand.
    /// </summary>
    public override BaseASTNode.IASTNode VisitUnaryStatement(UnaryStatementContext context) =>
        new UnaryNegativeOperatorAstNode(VisitChildren(context.exprStatement()), context.Start.StartIndex);

    /// <summary>
    /// The false branch is optional and becomes null when absent. The condition and both result
    /// nodes record the start positions of their own sub-contexts, not of the whole if.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIfFunc(IfFuncContext context)
    {
        IfResultASTNode? elseFunc = context.ifFalse() == null
            ? null
            : new IfResultASTNode(Visit(context.ifFalse()), context.ifFalse().Start.StartIndex);

        return new IfFuncASTNode(new IfConditionASTNode(Visit(context.@if()), context.@if().Start.StartIndex),
            new IfResultASTNode(Visit(context.ifTrue()), context.ifTrue().Start.StartIndex), elseFunc,
            context.Start.StartIndex);
    }

    /// <summary>
    /// Keywords are checked in the order NOT, OR, AND. The first one present decides the node, and
    /// all of its children go into one argument list. Terminal children such as the keywords visit
    /// to null, and the Where filter drops them.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIf(IfContext context)
    {
        if (context.NOT() != null && context.children.Count > 0)
        {
            return new NotIfASTNode(
                new ArgumentsASTNode(context.children.Select(Visit).Where(x => x != null).ToList().AsReadOnly(),
                    context.Start.StartIndex), context.Start.StartIndex);
        }

        if (context.OR() != null && context.children.Count > 0)
        {
            return new LogicOrExpressionASTNode(
                new ArgumentsASTNode(context.children.Select(Visit).Where(x => x != null).ToList().AsReadOnly(),
                    context.Start.StartIndex), context.Start.StartIndex);
        }

        if (context.AND() != null && context.children.Count > 0)
        {
            return new LogicAndExpressionASTNode(
                new ArgumentsASTNode(context.children.Select(Visit).Where(x => x != null).ToList().AsReadOnly(),
                    context.Start.StartIndex), context.Start.StartIndex);
        }

        // When none of the three keywords is present, the children are folded through
        // AggregateResult like any unhandled rule.
        return VisitChildren(context);
    }

    /// <summary>
    /// When there is no inner if, the children are simply folded.
    /// </summary>
    public override BaseASTNode.IASTNode VisitEmbeddedIf(EmbeddedIfContext context)
    {
        IfContext? ifContext = context.@if();
        if (ifContext == null)
        {
            return VisitChildren(context);
        }

        // The inner condition becomes the only argument. VisitIf is called directly, so the
        // keyword logic above decides that argument's own shape.
        List<BaseASTNode.IASTNode> arguments = [VisitIf(context.@if())];

        // The operator is LogicOr only when the inner if has an OR token. A condition with AND,
        // NOT or neither keyword is labelled LogicAnd.
        return new EmbeddedIfASTNode(
            ifContext.OR() != null ? LogicOperationsASTEnum.LogicOr : LogicOperationsASTEnum.LogicAnd,
            new ArgumentsASTNode(arguments.AsReadOnly(),
                context.Start.StartIndex), context.Start.StartIndex);
    }

    /// <summary>
    /// The function name comes from the AGGR_FUNC token. The statement passes through an `as` cast
    /// and is null if it resolves to another type. The full source text of the call is kept too.
    /// </summary>
    public override BaseASTNode.IASTNode? VisitAggregateFunc(AggregateFuncContext context) =>
        new AggregationFunctionASTNode(context.aggregateBegin().AGGR_FUNC().GetText(),
            Visit(context.aggregateStat()) as AggregateStatementASTNode,
            context.GetText(),
            context.Start.StartIndex);

    /// <summary>
    /// Children are searched by context type, not by label. The arguments part is optional, so
    /// FirstOrDefault gives null when it is missing.
    /// </summary>
    public override BaseASTNode.IASTNode VisitAggrStat(AggrStatContext context)
    {
        IParseTree? aggrArgs = context.children.FirstOrDefault(x => x is AggrArgsContext);

        // First throws if no entity child exists, so an aggregate statement must contain either a
        // distinct entity or an entity field.
        var entity = Visit(context.children.First(x => x is EntityWithDistinctContext or EntityFieldContext)) as
            EntityASTNode;

        BaseASTNode.IASTNode? visit = aggrArgs == null ? null : Visit(aggrArgs);

        // When arguments are present but do not visit to an AggregateStatementsASTNode, the `as`
        // cast passes null into the constructor that takes arguments.
        return visit != null
            ? new AggregateStatementWithFuncASTNode(visit as AggregateStatementsASTNode, entity!,
                context.Start.StartIndex)
            : new AggregateStatementWithFuncASTNode(entity!, context.Start.StartIndex);
    }

    /// <summary>
    /// The `is { }` pattern visits the arguments only when present. Both parts go through `as`
    /// casts, so an unexpected node type becomes null.
    /// </summary>
    public override BaseASTNode.IASTNode VisitAggrOp(AggrOpContext context) =>
        new AggregateStatementWithOperationsASTNode(
            context.aggrArgs() is { } aggrArgs ? Visit(aggrArgs) as AggregateStatementsASTNode : null,
            Visit(context.aggrOperation()) as OperationsASTNode,
            context.Start.StartIndex);

    /// <summary>
    /// The secondary expression is normalised to an operation list. A single OperationASTNode
    /// becomes a one-item OperationsASTNode; any other type goes through a direct cast, which
    /// throws for a non-list node and passes a null through.
    /// </summary>
    public override BaseASTNode.IASTNode VisitAggrGardeBexFunc(AggrGardeBexFuncContext context)
    {
        BaseASTNode.IASTNode? exprSecondary = Visit(context.exprSecondary());

        // The entities are built straight from their simpleEntity contexts instead of being
        // visited. Each one records the start position of the whole function, not its own.
        var entities = context.simpleEntity().Select(s => new SimpleEntityASTNode(
            (s.@string()[0].GetText(), s.@string()[1].GetText()), context.Start.StartIndex)).ToList();

        return new AggrGardeBexStatementASTNode(exprSecondary is OperationASTNode operations
            ? new OperationsASTNode([operations], context.Start.StartIndex)
            : (OperationsASTNode)exprSecondary!, entities, context.Start.StartIndex);
    }

    /// <summary>
    /// Works like VisitAggrStat: the optional arguments are located by type. The GardeBex part is
    /// required, and its direct cast throws if it visits to another node type.
    /// </summary>
    public override BaseASTNode.IASTNode VisitAggrGardeBexFuncStat(AggrGardeBexFuncStatContext context)
    {
        IParseTree? aggrArgs = context.children.FirstOrDefault(x => x is AggrArgsContext);

        BaseASTNode.IASTNode? visit = aggrArgs == null ? null : Visit(aggrArgs);

        return visit != null
            ? new AggregateStatementWithAggrGardeBexAstNode(
                (AggregateStatementsASTNode)visit, (AggrGardeBexStatementASTNode)Visit(context.aggrGardeBexFunc())!,
                context.Start.StartIndex)
            : new AggregateStatementWithAggrGardeBexAstNode((AggrGardeBexStatementASTNode)Visit(context.aggrGardeBexFunc())!
                , context.Start.StartIndex);
    }

    /// <summary>
    /// An embedded aggregate element is wrapped as an operation so it can join an OperationsASTNode
    /// during folding. VisitEmbeddedExpr below returns the embedded node without that wrapper.
    /// </summary>
    public override BaseASTNode.IASTNode VisitEmbeddedAggrElement(EmbeddedAggrElementContext context) =>
        new OperationASTNode(new EmbeddedStatementASTNode(VisitChildren(context), context.Start.StartIndex),
            context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitEmbeddedExpr(EmbeddedExprContext context) =>
        new EmbeddedStatementASTNode(VisitChildren(context), context.Start.StartIndex);

    /// <summary>
    /// The node keeps the full matched text together with the name that
    /// VariableHelper.GetNameVariable extracts from it.
    /// </summary>
    public override BaseASTNode.IASTNode VisitVariableConstant(VariableConstantContext context) =>
        new VariableConstantExpressionASTNode(context.GetText() ?? throw new InvalidOperationException(
                "Error with parsing variable"),
            VariableHelper.GetNameVariable(context.GetText()), context.Start.StartIndex);

    /// <summary>
    /// This builds the same text and name pair as VisitVariableConstant, but produces the
    /// text-variable node type.
    /// </summary>
    public override BaseASTNode.IASTNode VisitVariableText(VariableTextContext context) =>
        new VariableTextExpressionASTNode(context.GetText() ?? throw new InvalidOperationException(
                "Error with parsing variable"),
            VariableHelper.GetNameVariable(context.GetText()), context.Start.StartIndex);

    /// <summary>
    /// The entity is built directly from the simpleEntity strings, and the full call text is stored
    /// alongside it.
    /// </summary>
    public override BaseASTNode.IASTNode VisitGetSelectedCount(GetSelectedCountContext context) =>
        new GetSelectedCountExpressionAstNode(
            new SimpleEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                    context.simpleEntity().@string()[1].GetText()),
                context.Start.StartIndex),
            context.GetText(), context.Start.StartIndex);

    /// <summary>
    /// Both the string selector and the numeric one are optional. int.TryParse returns false for a
    /// null or out-of-range text, so num becomes null. For example, DEC "3" gives 3, and no DEC
    /// gives null.
    /// </summary>
    public override BaseASTNode.IASTNode VisitGetFieldSelection(GetFieldSelectionContext context)
    {
        var entity = new SimpleEntityASTNode((context.simpleEntity().@string()[0].GetText(),
                context.simpleEntity().@string()[1].GetText()),
            context.Start.StartIndex);
        var result = context.@string()?.GetText();
        int? num = int.TryParse(context.DEC()?.GetText(), out int value)
            ? value
            : null;

        return new GetFieldSelectionExpressionAstNode(entity, result, num, context.GetText(), context.Start.StartIndex);
    }

    /// <summary>
    /// One argument gives (first, null, null), two give (first, second, null), and only exactly
    /// three fill all three slots.
    /// </summary>
    public override BaseASTNode.IASTNode VisitMathFloor(MathFloorContext context)
    {
        int count = context.exprStatement().Length;
        BaseASTNode.IASTNode first = Visit(context.exprStatement().First());
        BaseASTNode.IASTNode? second = count >= 2 ? Visit(context.exprStatement()[1]) : null;
        BaseASTNode.IASTNode? last = count == 3 ? Visit(context.exprStatement().Last()) : null;

        return new MathFloorExpressionAstNode(first, second, last, context.Start.StartIndex);
    }

    /// <summary>
    /// This fills its arguments with the same positional rule as VisitMathFloor, then builds a
    /// ceiling node.
    /// </summary>
    public override BaseASTNode.IASTNode VisitMathCeil(MathCeilContext context)
    {
        int count = context.exprStatement().Length;
        BaseASTNode.IASTNode first = Visit(context.exprStatement().First());
        BaseASTNode.IASTNode? second = count >= 2 ? Visit(context.exprStatement()[1]) : null;
        BaseASTNode.IASTNode? last = count == 3 ? Visit(context.exprStatement().Last()) : null;


        return new MathCeilExpressionAstNode(first, second, last, context.Start.StartIndex);
    }

    /// <summary>
    /// This fills its arguments with the same positional rule as VisitMathFloor, then builds a
    /// rounding node.
    /// </summary>
    public override BaseASTNode.IASTNode VisitMathRound(MathRoundContext context)
    {
        int count = context.exprStatement().Length;
        BaseASTNode.IASTNode first = Visit(context.exprStatement().First());
        BaseASTNode.IASTNode? second = count >= 2 ? Visit(context.exprStatement()[1]) : null;
        BaseASTNode.IASTNode? last = count == 3 ? Visit(context.exprStatement().Last()) : null;


        return new MathRoundExpressionAstNode(first, second, last, context.Start.StartIndex);
    }

    /// <summary>
    /// Requires two exprStatement children. Indexing throws if fewer are present.
    /// </summary>
    public override BaseASTNode.IASTNode VisitMathMod(MathModContext context) =>
        new MathModExpressionAstNode(Visit(context.exprStatement()[0]), Visit(context.exprStatement()[1]),
            context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitMathFabs(MathFabsContext context) =>
        new MathFabsExpressionAstNode(Visit(context.exprStatement()), context.Start.StartIndex);

    /// <summary>
    /// VisitChildren calls this once for each child, passing the running result (null at first) and
    /// the child's result. What is returned becomes the next running result, so the order of
    /// children decides the shape of the list nodes. Dispatch is on the running result's Type, and
    /// the helpers below do the merging.
    /// </summary>
    protected override BaseASTNode.IASTNode? AggregateResult(BaseASTNode.IASTNode? aggregate,
        BaseASTNode.IASTNode? nextResult)
    {
        switch (aggregate)
        {
            // Both results are present, so they are merged according to the running result's
            // category.
            case not null when nextResult != null:
            {
                switch (aggregate.Type)
                {
                    case TypeASTNodeEnum.Collection:
                        return AggregateCollectionAndNode(aggregate, nextResult);
                    case TypeASTNodeEnum.Expression:
                        return AggregateExpressions(aggregate, nextResult);
                    case TypeASTNodeEnum.Primitive when nextResult.Type == TypeASTNodeEnum.Primitive:
                        return AggregateLiterals(aggregate, nextResult);
                    // A primitive followed by an operation starts a new operation list, with the
                    // primitive wrapped as the first item.
                    case TypeASTNodeEnum.Primitive when nextResult is OperationASTNode operation:
                        return new OperationsASTNode(
                            [new OperationASTNode(aggregate, aggregate.StartPositionSymbol), operation],
                            aggregate.StartPositionSymbol);
                    case TypeASTNodeEnum.Statement:
                        return AggregateStatements(aggregate, nextResult);
                    // A primitive followed by anything not handled above is dropped, and only the
                    // new result is kept. The same applies to any Type value with no case.
                    case TypeASTNodeEnum.Primitive:
                    default:
                        return nextResult;
                }
            }
            // The first filter or group result is wrapped at once in a one-item
            // AggregateStatementsASTNode. Later statements can then be appended by
            // AggregateCollectionAndNode instead of being paired.
            case null when nextResult != null && nextResult.Type == TypeASTNodeEnum.Statement
                                              && nextResult is FilterASTNode or GroupASTNode:
            {
                return new AggregateStatementsASTNode(
                    [(PartAggregateStatementASTNode)nextResult], nextResult.StartPositionSymbol);
            }
            // Any other first result is taken as is, and a null next result leaves the running
            // result unchanged.
            default:
                return aggregate ?? nextResult;
        }
    }

    /// <summary>
    /// Appends `right` to the list node in `left`, choosing the case from right.Type and left's
    /// concrete type. Each rebuilt list gets a position equal to the sum of its items' positions.
    /// For example, items at 0 and 5 give 5. If no case matches, `left` is returned and `right` is
    /// lost.
    /// </summary>
    private BaseASTNode.IASTNode AggregateCollectionAndNode([NotNull] BaseASTNode.IASTNode left,
        [NotNull] BaseASTNode.IASTNode right)
    {
        switch (right.Type)
        {
            // These cases are checked in order, so an operation expression joins an existing
            // operation list before the logic-expression case is tried.
            case TypeASTNodeEnum.Expression when right is OperationASTNode operationNode
                                                 && left is OperationsASTNode operations:
            {
                List<OperationASTNode> operationsList = operations.Items.ToList();
                operationsList.Add(operationNode);

                return new OperationsASTNode(operationsList.AsReadOnly(),
                    operationsList.Select(s => s.StartPositionSymbol).Sum());
            }
            // An AND or OR expression is appended to an argument list. Any other left collection
            // becomes the first item of a new two-item ArgumentsASTNode.
            case TypeASTNodeEnum.Expression when
                (right is LogicAndExpressionASTNode or LogicOrExpressionASTNode):
            {
                if (left is ArgumentsASTNode args)
                {
                    List<BaseASTNode.IASTNode> items1 = args.Items.ToList();
                    items1.Add(right);
                    return new ArgumentsASTNode(items1, items1.Select(s => s.StartPositionSymbol).Sum());
                }

                return new ArgumentsASTNode([left, right], left.StartPositionSymbol + right.StartPositionSymbol);
            }
            // Other expressions are only appended when the left side is already an argument list.
            // Otherwise they fall through to the cases below or are dropped.
            case TypeASTNodeEnum.Expression when left is ArgumentsASTNode arguments:
            {
                List<BaseASTNode.IASTNode> items = arguments.Items.ToList();
                items.Add(right);
                return new ArgumentsASTNode(items.AsReadOnly(), items.Select(s => s.StartPositionSymbol).Sum());
            }
            // Collections and statements added to an operation list are wrapped in an
            // OperationASTNode first, because OperationsASTNode holds only that item type.
            case TypeASTNodeEnum.Collection when left is OperationsASTNode operations:
            {
                List<OperationASTNode> result = operations.Items.ToList();
                result.Add(new OperationASTNode(right, right.StartPositionSymbol));

                return new OperationsASTNode(result, result.Select(s => s.StartPositionSymbol).Sum());
            }
            // The direct cast throws if a statement that is not a PartAggregateStatementASTNode
            // reaches an aggregate statement list.
            case TypeASTNodeEnum.Statement when left is AggregateStatementsASTNode aggregateStatements:
            {
                List<PartAggregateStatementASTNode> items = aggregateStatements.Items.ToList();
                items.Add((PartAggregateStatementASTNode)right);

                return new AggregateStatementsASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
            }
            case TypeASTNodeEnum.Statement when left is OperationsASTNode operations:
            {
                List<OperationASTNode> items = operations.Items.ToList();
                items.Add(new OperationASTNode(right, right.StartPositionSymbol));

                return new OperationsASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
            }
            // A primitive joining an entity list must be a SetEntityASTNode, or the cast throws.
            case TypeASTNodeEnum.Primitive when left is EntitiesASTNode entitiesAstNode:
            {
                List<SetEntityASTNode> items = entitiesAstNode.Items.ToList();
                items.Add((SetEntityASTNode)right);

                return new EntitiesASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
            }
            // Any primitive joins a value list uncast, so mixed literal types can appear here once
            // the list exists.
            case TypeASTNodeEnum.Primitive when left is ValuesASTNode valuesAstNode:
            {
                List<BaseASTNode.IASTNode> items = valuesAstNode.Items.ToList();
                items.Add(right);
                return new ValuesASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
            }
            case TypeASTNodeEnum.Primitive when left is OperationsASTNode operations:
            {
                List<OperationASTNode> items = operations.Items.ToList();
                items.Add(new OperationASTNode(right, right.StartPositionSymbol));
                return new OperationsASTNode(items, items.Select(s => s.StartPositionSymbol).Sum());
            }
        }

        return left;
    }

    /// <summary>
    /// Two primitives pair up only when their runtime types match. Otherwise the right one is
    /// dropped; for example, a string followed by a number keeps only the string. Unlike the
    /// appending helper, the new list takes the first item's position.
    /// </summary>
    private static BaseASTNode.IASTNode AggregateLiterals([NotNull] BaseASTNode.IASTNode left,
        [NotNull] BaseASTNode.IASTNode right)
    {
        if (left.GetType() != right.GetType())
        {
            return left;
        }

        switch (left)
        {
            case SetEntityASTNode entity:
                return new EntitiesASTNode([entity, (SetEntityASTNode)right], entity.StartPositionSymbol);
            case StringASTNode literal:
                return new ValuesASTNode([literal, (StringASTNode)right], literal.StartPositionSymbol);
            case NumberASTNode value:
                return new ValuesASTNode([value, (NumberASTNode)right], value.StartPositionSymbol);
        }

        // Two primitives of the same type other than the three listed also keep only the left one.
        return left;
    }

    /// <summary>
    /// Merges statement-typed results. Two filters or groups, or an AggrGardeBex statement followed
    /// by one, form a two-item aggregate list. Any statement followed by operations is wrapped and
    /// put first.
    /// </summary>
    private static BaseASTNode.IASTNode AggregateStatements([NotNull] BaseASTNode.IASTNode left,
        [NotNull] BaseASTNode.IASTNode right)
    {
        switch (right)
        {
            case FilterASTNode or GroupASTNode
                when left is FilterASTNode or GroupASTNode or AggregateStatementWithAggrGardeBexAstNode:
                return new AggregateStatementsASTNode(
                    [(PartAggregateStatementASTNode)left, (PartAggregateStatementASTNode)right],
                    left.StartPositionSymbol + right.StartPositionSymbol);
            // An existing aggregate list on the right takes the left statement at its end, not its
            // front. The position sums only the right list's original items.
            case AggregateStatementsASTNode aggregateStatements
                when left is PartAggregateStatementASTNode statement:
                return new AggregateStatementsASTNode(
                    new List<PartAggregateStatementASTNode>(aggregateStatements.Items) { statement },
                    aggregateStatements.Items.Select(s => s.StartPositionSymbol).Sum());
            // The left statement is wrapped and placed before the right operation or operations,
            // so source order is kept.
            case OperationASTNode rightOperation:
                List<OperationASTNode> items1 = [new OperationASTNode(left, left.StartPositionSymbol)];

                items1.Add(rightOperation);
                return new OperationsASTNode(items1.AsReadOnly(), items1.Select(s => s.StartPositionSymbol).Sum());
            case OperationsASTNode rightOperations:
                List<OperationASTNode> items2 = [new OperationASTNode(left, left.StartPositionSymbol)];
                items2.AddRange(rightOperations.Items);
                return new OperationsASTNode(items2.AsReadOnly(), items2.Select(s => s.StartPositionSymbol).Sum());
        }

        // Any other pairing keeps the left statement and drops the right one.
        return left;
    }

    /// <summary>
    /// Two operations become an operation list. The type check ensures that right is also an
    /// OperationASTNode before the cast. Every other pair of expressions becomes a two-item
    /// ArgumentsASTNode.
    /// </summary>
    private static BaseASTNode.IASTNode AggregateExpressions([NotNull] BaseASTNode.IASTNode left,
        [NotNull] BaseASTNode.IASTNode right)
    {
        if (left.GetType() == right.GetType() && left is OperationASTNode node)
        {
            return new OperationsASTNode([node, (OperationASTNode)right], left.StartPositionSymbol + right.StartPositionSymbol);
        }

        return new ArgumentsASTNode([left, right], left.StartPositionSymbol + right.StartPositionSymbol);
    }

    /// <summary>
    /// Takes the first and last string inputs. With only one input, both indexes refer to the same
    /// context and it is visited twice.
    /// </summary>
    public override BaseASTNode.IASTNode VisitStringLeft(StringLeftContext context)
    {
        BaseASTNode.IASTNode left = Visit(context.stringInput()[0]);
        var last = context.stringInput()[^1];
        BaseASTNode.IASTNode right = Visit(last);

        return new StringLeftExpressionAstNode(left, right, context.Start.StartIndex);
    }

    /// <summary>
    /// This selects the first and last inputs the same way as VisitStringLeft, then builds a
    /// right-substring node.
    /// </summary>
    public override BaseASTNode.IASTNode VisitStringRight(StringRightContext context)
    {
        BaseASTNode.IASTNode left = Visit(context.stringInput()[0]);
        var last = context.stringInput()[^1];
        BaseASTNode.IASTNode right = Visit(last);

        return new StringRightExpressionAstNode(left, right, context.Start.StartIndex);
    }

    /// <summary>
    /// The string and start position are required, and a third input, if given, becomes the end
    /// argument. Fewer than two inputs makes the indexing throw.
    /// </summary>
    public override BaseASTNode.IASTNode VisitStringMid(StringMidContext context)
    {
        int lenStringInput = context.stringInput().Length;

        BaseASTNode.IASTNode str = Visit(context.stringInput()[0]);
        BaseASTNode.IASTNode start = Visit(context.stringInput()[1]);
        BaseASTNode.IASTNode? end = lenStringInput > 2 ? Visit(context.stringInput()[2]) : null;

        return new StringMidExpressionAstNode(str, start, end, context.Start.StartIndex);
    }

    /// <summary>
    /// The single input is visited and wrapped. The trim, case and length visitors below follow
    /// this same one-argument shape.
    /// </summary>
    public override BaseASTNode.IASTNode VisitStringLtrim(StringLtrimContext context) =>
        new StringLtrimExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitStringRtrim(StringRtrimContext context) =>
        new StringRtrimExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitStringTrim(StringTrimContext context) =>
        new StringTrimExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitStringUpper(StringUpperContext context) =>
        new StringUpperExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitStringLower(StringLowerContext context) =>
        new StringLowerExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitStringCapitalize(StringCapitalizeContext context) =>
        new StringCapitalizeExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitStringLen(StringLenContext context) =>
        new StringLenExpressionAstNode(Visit(context.stringInput()), context.Start.StartIndex);

    /// <summary>
    /// Exactly three inputs are expected, in the order source, old text, new text. Fewer than three
    /// makes the indexing throw.
    /// </summary>
    public override BaseASTNode.IASTNode VisitStringReplace(StringReplaceContext context)
    {
        BaseASTNode.IASTNode current = Visit(context.stringInput()[0]);
        BaseASTNode.IASTNode old = Visit(context.stringInput()[1]);
        BaseASTNode.IASTNode newStr = Visit(context.stringInput()[2]);

        return new StringReplaceExpressionAstNode(current, old, newStr, context.Start.StartIndex);
    }

    /// <summary>
    /// The string and delimiter are required. A third input, if present, becomes the field number,
    /// and otherwise it is null.
    /// </summary>
    public override BaseASTNode.IASTNode VisitStringSubfield(StringSubfieldContext context)
    {
        var lenStringInput = context.stringInput().Length;

        var str = Visit(context.stringInput()[0]);
        var delimiter = Visit(context.stringInput()[1]);
        var number = lenStringInput > 2 ? Visit(context.stringInput()[2]) : null;

        return new StringSubfieldExpressionAstNode(str, delimiter, number, context.Start.StartIndex);
    }

    /// <summary>
    /// The format argument is visited only when present, and is null otherwise.
    /// </summary>
    public override BaseASTNode.IASTNode VisitDate(DateContext context) =>
        new DateExpressionAstNode(Visit(context.dateInput()),
            context.formatInput() != null ? Visit(context.formatInput()) : null,
            context.Start.StartIndex);

    /// <summary>
    /// This node takes no arguments and records only its position.
    /// </summary>
    public override BaseASTNode.IASTNode VisitToday(TodayContext context) =>
        new TodayExpressionAstNode(context.Start.StartIndex);

    /// <summary>
    /// This takes a date argument and an amount expression, visited in that order. VisitAddYears
    /// below has the same shape.
    /// </summary>
    public override BaseASTNode.IASTNode VisitAddMonth(AddMonthContext context) =>
        new AddMonthsExpressionAstNode(Visit(context.dateInput()), Visit(context.exprStatement()),
            context.Start.StartIndex);

    public override BaseASTNode.IASTNode VisitAddYears(AddYearsContext context) =>
        new AddYearsExpressionAstNode(Visit(context.dateInput()), Visit(context.exprStatement()),
            context.Start.StartIndex);

    /// <summary>
    /// Parsing ignores case. The result of TryParse is not checked, so text that matches no member
    /// leaves typeInterval at default(IntervalType), the enum's zero value.
    /// </summary>
    public override BaseASTNode.IASTNode VisitIntervalLabel(IntervalLabelContext context)
    {
        Enum.TryParse(context.typeInterval().GetText(), true, out IntervalType typeInterval);

        return new IntervalExpressionAstNode(Visit(context.exprStatement()), typeInterval, context.Start.StartIndex);
    }

    /// <summary>
    /// The number of date inputs decides which labelled parts are visited: year only, year and
    /// month, or year, month and day. Any other count returns null.
    /// </summary>
    public override BaseASTNode.IASTNode? VisitMakeDate(MakeDateContext context) =>
        context.dateInput().Length switch
        {
            1 => new MakeDateExpressionAstNode(Visit(context.year), null, null, context.Start.StartIndex),
            2 => new MakeDateExpressionAstNode(Visit(context.year), Visit(context.month), null,
                context.Start.StartIndex),
            3 => new MakeDateExpressionAstNode(Visit(context.year), Visit(context.month), Visit(context.day),
                context.Start.StartIndex),
            _ => null
        };

    /// <summary>
    /// The date is wrapped in a DateExpressionAstNode with no format. The labelled period and month
    /// are optional and visited only when present. The quarter and year visitors below share this
    /// pattern.
    /// </summary>
    public override BaseASTNode.IASTNode VisitQuarterStart(QuarterStartContext context)
    {
        var dateNode = new DateExpressionAstNode(Visit(context.dateInput()), null, context.Start.StartIndex);
        var periodNode = context.period is null ? null : Visit(context.period);
        var monthNode = context.month is null ? null : Visit(context.month);

        return new QuarterStartExpressionAstNode(dateNode, periodNode, monthNode, context.Start.StartIndex);
    }

    public override BaseASTNode.IASTNode VisitQuarterEnd(QuarterEndContext context)
    {
        var dateNode = new DateExpressionAstNode(Visit(context.dateInput()), null, context.Start.StartIndex);
        var periodNode = context.period is null ? null : Visit(context.period);
        var monthNode = context.month is null ? null : Visit(context.month);

        return new QuarterEndExpressionAstNode(dateNode, periodNode, monthNode, context.Start.StartIndex);
    }

    public override BaseASTNode.IASTNode VisitYearStart(YearStartContext context)
    {
        var dateNode = new DateExpressionAstNode(Visit(context.dateInput()), null, context.Start.StartIndex);
        var periodNode = context.period is null ? null : Visit(context.period);
        var monthNode = context.month is null ? null : Visit(context.month);

        return new YearStartExpressionAstNode(dateNode, periodNode, monthNode, context.Start.StartIndex);
    }

    public override BaseASTNode.IASTNode VisitYearEnd(YearEndContext context)
    {
        var dateNode = new DateExpressionAstNode(Visit(context.dateInput()), null, context.Start.StartIndex);
        var periodNode = context.period is null ? null : Visit(context.period);
        var monthNode = context.month is null ? null : Visit(context.month);

        return new YearEndExpressionAstNode(dateNode, periodNode, monthNode, context.Start.StartIndex);
    }

    /// <summary>
    /// Month boundaries take only the optional period, with no month argument.
    /// </summary>
    public override BaseASTNode.IASTNode VisitMonthStart(MonthStartContext context)
    {
        var dateNode = new DateExpressionAstNode(Visit(context.dateInput()), null, context.Start.StartIndex);
        var periodNode = context.period is null ? null : Visit(context.period);

        return new MonthStartExpressionAstNode(dateNode, periodNode, context.Start.StartIndex);
    }

    public override BaseASTNode.IASTNode VisitMonthEnd(MonthEndContext context)
    {
        var dateNode = new DateExpressionAstNode(Visit(context.dateInput()), null, context.Start.StartIndex);
        var periodNode = context.period is null ? null : Visit(context.period);

        return new MonthEndExpressionAstNode(dateNode, periodNode, context.Start.StartIndex);
    }

    /// <summary>
    /// The period expression is optional and stays null when the call has no argument.
    /// </summary>
    public override BaseASTNode.IASTNode VisitNow(NowContext context)
    {
        ExprStatementContext? exprStatement = context.exprStatement();
        BaseASTNode.IASTNode? period = null;
        if (exprStatement != null)
        {
            period = Visit(exprStatement);
        }

        return new NowExpressionAstNode(period, context.Start.StartIndex);
    }

    /// <summary>
    /// Each optional part is visited only when its context exists, and each `as` cast leaves the
    /// field null if the visit produces another node type.
    /// </summary>
    public override BaseASTNode.IASTNode VisitConcatAggregationFunction(ConcatAggregationFunctionContext context)
    {
        TotalASTNode? total = null;
        if (context.groupFunc() is not null)
        {
            total = Visit(context.groupFunc()) as TotalASTNode;
        }

        BaseASTNode.IASTNode? delimiter = null;
        if (context.delimeter() is not null)
        {
            delimiter = Visit(context.delimeter());
        }

        AggregateStatementsASTNode? filter = null;
        if (context.filters() is not null)
        {
            filter = Visit(context.filters()) as AggregateStatementsASTNode;
        }

        SimpleEntityASTNode? sort = null;
        ConfigSortType? sortType = null;
        if (context.sortWeight() is not null)
        {
            sort = Visit(context.sortWeight().mainEntity()) as SimpleEntityASTNode;
            // The sort direction is Desc when the sort weight carries a MINUS token, and Asc
            // otherwise.
            sortType = context.sortWeight().MINUS() is not null ? ConfigSortType.Desc : ConfigSortType.Asc;
        }

        // A distinct entity is turned back into a plain SimpleEntityASTNode, using the distinct
        // node's Database and Object pair and its position. The distinct information survives only
        // in isEntityWithDistinct.
        var isEntityWithDistinct = context.entity() is EntityWithDistinctContext;
        SimpleEntityASTNode? entity;

        if (isEntityWithDistinct)
        {
            var distinctNode = Visit(context.entity()) as DistinctEntityASTNode;
            entity = new SimpleEntityASTNode((distinctNode!.Value.Database, distinctNode!.Value.Object),
                distinctNode.StartPositionSymbol);
        }
        else
        {
            entity = Visit(context.entity()) as SimpleEntityASTNode;
        }


        // The optional filters, delimiter, sort and total reach the node as null when absent, and
        // the node receives them together with the distinct flag.
        return new ConcatAggregationFunctionASTNode(filter, isEntityWithDistinct, total, entity, delimiter, sort,
            sortType, context.Start.StartIndex);
    }
}
