namespace ZaldeTec.Formulas.GardeBex.BaseParser;

using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using Antlr4.Runtime.Tree;
using IToken = Antlr4.Runtime.IToken;

/// <summary>
/// This class provides an empty implementation of <see cref="IFormulaParserListener"/>
/// which can be extended to create a listener which only needs to handle a subset
/// of the available methods.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.Diagnostics.DebuggerNonUserCode]
[System.CLSCompliant(false)]
public class FormulaParserBaseListener : IFormulaParserListener {
    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.expression"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterExpression([NotNull] FormulaParser.ExpressionContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.expression"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitExpression([NotNull] FormulaParser.ExpressionContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.exprStatementLabel"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterExprStatementLabel([NotNull] FormulaParser.ExprStatementLabelContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.exprStatementLabel"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitExprStatementLabel([NotNull] FormulaParser.ExprStatementLabelContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ampersandExpr"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAmpersandExpr([NotNull] FormulaParser.AmpersandExprContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ampersandExpr"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAmpersandExpr([NotNull] FormulaParser.AmpersandExprContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.unaryStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterUnaryStatement([NotNull] FormulaParser.UnaryStatementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.unaryStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitUnaryStatement([NotNull] FormulaParser.UnaryStatementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.binaryStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterBinaryStatement([NotNull] FormulaParser.BinaryStatementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.binaryStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitBinaryStatement([NotNull] FormulaParser.BinaryStatementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.simpleStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSimpleStatement([NotNull] FormulaParser.SimpleStatementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.simpleStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSimpleStatement([NotNull] FormulaParser.SimpleStatementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.exprSimple"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterExprSimple([NotNull] FormulaParser.ExprSimpleContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.exprSimple"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitExprSimple([NotNull] FormulaParser.ExprSimpleContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.embeddedExpr"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterEmbeddedExpr([NotNull] FormulaParser.EmbeddedExprContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.embeddedExpr"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitEmbeddedExpr([NotNull] FormulaParser.EmbeddedExprContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifOperation"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfOperation([NotNull] FormulaParser.IfOperationContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifOperation"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfOperation([NotNull] FormulaParser.IfOperationContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.plus_or_minus"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterPlus_or_minus([NotNull] FormulaParser.Plus_or_minusContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.plus_or_minus"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitPlus_or_minus([NotNull] FormulaParser.Plus_or_minusContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.multiply_or_division"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMultiply_or_division([NotNull] FormulaParser.Multiply_or_divisionContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.multiply_or_division"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMultiply_or_division([NotNull] FormulaParser.Multiply_or_divisionContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.number"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterNumber([NotNull] FormulaParser.NumberContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.number"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitNumber([NotNull] FormulaParser.NumberContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.string"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterString([NotNull] FormulaParser.StringContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.string"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitString([NotNull] FormulaParser.StringContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.simpleEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSimpleEntity([NotNull] FormulaParser.SimpleEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.simpleEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSimpleEntity([NotNull] FormulaParser.SimpleEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfFunc([NotNull] FormulaParser.IfFuncContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfFunc([NotNull] FormulaParser.IfFuncContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.if"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIf([NotNull] FormulaParser.IfContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.if"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIf([NotNull] FormulaParser.IfContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.embeddedIf"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterEmbeddedIf([NotNull] FormulaParser.EmbeddedIfContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.embeddedIf"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitEmbeddedIf([NotNull] FormulaParser.EmbeddedIfContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifConditionExpr"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfConditionExpr([NotNull] FormulaParser.IfConditionExprContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifConditionExpr"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfConditionExpr([NotNull] FormulaParser.IfConditionExprContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifConditionExprWithEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfConditionExprWithEntity([NotNull] FormulaParser.IfConditionExprWithEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifConditionExprWithEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfConditionExprWithEntity([NotNull] FormulaParser.IfConditionExprWithEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifConditionBoolFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfConditionBoolFunc([NotNull] FormulaParser.IfConditionBoolFuncContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifConditionBoolFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfConditionBoolFunc([NotNull] FormulaParser.IfConditionBoolFuncContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifTrue"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfTrue([NotNull] FormulaParser.IfTrueContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifTrue"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfTrue([NotNull] FormulaParser.IfTrueContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.ifFalse"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIfFalse([NotNull] FormulaParser.IfFalseContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.ifFalse"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIfFalse([NotNull] FormulaParser.IfFalseContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggregateBegin"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggregateBegin([NotNull] FormulaParser.AggregateBeginContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggregateBegin"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggregateBegin([NotNull] FormulaParser.AggregateBeginContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggregateFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggregateFunc([NotNull] FormulaParser.AggregateFuncContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggregateFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggregateFunc([NotNull] FormulaParser.AggregateFuncContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggrStat"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggrStat([NotNull] FormulaParser.AggrStatContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggrStat"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggrStat([NotNull] FormulaParser.AggrStatContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggrOp"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggrOp([NotNull] FormulaParser.AggrOpContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggrOp"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggrOp([NotNull] FormulaParser.AggrOpContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggrGardeBexFuncStat"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggrGardeBexFuncStat([NotNull] FormulaParser.AggrGardeBexFuncStatContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggrGardeBexFuncStat"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggrGardeBexFuncStat([NotNull] FormulaParser.AggrGardeBexFuncStatContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggrOperation"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggrOperation([NotNull] FormulaParser.AggrOperationContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggrOperation"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggrOperation([NotNull] FormulaParser.AggrOperationContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.entityAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterEntityAggrElement([NotNull] FormulaParser.EntityAggrElementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.entityAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitEntityAggrElement([NotNull] FormulaParser.EntityAggrElementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.embeddedAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterEmbeddedAggrElement([NotNull] FormulaParser.EmbeddedAggrElementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.embeddedAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitEmbeddedAggrElement([NotNull] FormulaParser.EmbeddedAggrElementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.numberAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterNumberAggrElement([NotNull] FormulaParser.NumberAggrElementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.numberAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitNumberAggrElement([NotNull] FormulaParser.NumberAggrElementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mathFunctionAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMathFunctionAggrElement([NotNull] FormulaParser.MathFunctionAggrElementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mathFunctionAggrElement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMathFunctionAggrElement([NotNull] FormulaParser.MathFunctionAggrElementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggrGardeBexFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggrGardeBexFunc([NotNull] FormulaParser.AggrGardeBexFuncContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggrGardeBexFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggrGardeBexFunc([NotNull] FormulaParser.AggrGardeBexFuncContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.distinctEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDistinctEntity([NotNull] FormulaParser.DistinctEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.distinctEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDistinctEntity([NotNull] FormulaParser.DistinctEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.entityWithDistinct"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterEntityWithDistinct([NotNull] FormulaParser.EntityWithDistinctContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.entityWithDistinct"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitEntityWithDistinct([NotNull] FormulaParser.EntityWithDistinctContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.entityField"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterEntityField([NotNull] FormulaParser.EntityFieldContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.entityField"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitEntityField([NotNull] FormulaParser.EntityFieldContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.aggrArgs"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAggrArgs([NotNull] FormulaParser.AggrArgsContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.aggrArgs"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAggrArgs([NotNull] FormulaParser.AggrArgsContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.filtersWithEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFiltersWithEntity([NotNull] FormulaParser.FiltersWithEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.filtersWithEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFiltersWithEntity([NotNull] FormulaParser.FiltersWithEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.filtersWithEntityAndIdentifiers"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFiltersWithEntityAndIdentifiers([NotNull] FormulaParser.FiltersWithEntityAndIdentifiersContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.filtersWithEntityAndIdentifiers"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFiltersWithEntityAndIdentifiers([NotNull] FormulaParser.FiltersWithEntityAndIdentifiersContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.filtersOnlyIdentifiers"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFiltersOnlyIdentifiers([NotNull] FormulaParser.FiltersOnlyIdentifiersContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.filtersOnlyIdentifiers"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFiltersOnlyIdentifiers([NotNull] FormulaParser.FiltersOnlyIdentifiersContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.filterWithIncludeValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFilterWithIncludeValues([NotNull] FormulaParser.FilterWithIncludeValuesContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.filterWithIncludeValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFilterWithIncludeValues([NotNull] FormulaParser.FilterWithIncludeValuesContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.filterWithExcludeValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFilterWithExcludeValues([NotNull] FormulaParser.FilterWithExcludeValuesContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.filterWithExcludeValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFilterWithExcludeValues([NotNull] FormulaParser.FilterWithExcludeValuesContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.filterWithoutValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFilterWithoutValues([NotNull] FormulaParser.FilterWithoutValuesContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.filterWithoutValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFilterWithoutValues([NotNull] FormulaParser.FilterWithoutValuesContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.groupFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterGroupFunc([NotNull] FormulaParser.GroupFuncContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.groupFunc"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitGroupFunc([NotNull] FormulaParser.GroupFuncContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.total_group"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterTotal_group([NotNull] FormulaParser.Total_groupContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.total_group"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitTotal_group([NotNull] FormulaParser.Total_groupContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.groupBy"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterGroupBy([NotNull] FormulaParser.GroupByContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.groupBy"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitGroupBy([NotNull] FormulaParser.GroupByContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.arrayValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterArrayValues([NotNull] FormulaParser.ArrayValuesContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.arrayValues"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitArrayValues([NotNull] FormulaParser.ArrayValuesContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.value"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterValue([NotNull] FormulaParser.ValueContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.value"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitValue([NotNull] FormulaParser.ValueContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.refFormula"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterRefFormula([NotNull] FormulaParser.RefFormulaContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.refFormula"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitRefFormula([NotNull] FormulaParser.RefFormulaContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.setEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSetEntity([NotNull] FormulaParser.SetEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.setEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSetEntity([NotNull] FormulaParser.SetEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mainEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMainEntity([NotNull] FormulaParser.MainEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mainEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMainEntity([NotNull] FormulaParser.MainEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.variable"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterVariable([NotNull] FormulaParser.VariableContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.variable"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitVariable([NotNull] FormulaParser.VariableContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.variableConstant"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterVariableConstant([NotNull] FormulaParser.VariableConstantContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.variableConstant"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitVariableConstant([NotNull] FormulaParser.VariableConstantContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.variableText"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterVariableText([NotNull] FormulaParser.VariableTextContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.variableText"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitVariableText([NotNull] FormulaParser.VariableTextContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.char"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterChar([NotNull] FormulaParser.CharContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.char"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitChar([NotNull] FormulaParser.CharContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.getSelectedCount"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterGetSelectedCount([NotNull] FormulaParser.GetSelectedCountContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.getSelectedCount"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitGetSelectedCount([NotNull] FormulaParser.GetSelectedCountContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.getFieldSelection"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterGetFieldSelection([NotNull] FormulaParser.GetFieldSelectionContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.getFieldSelection"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitGetFieldSelection([NotNull] FormulaParser.GetFieldSelectionContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.gardeBexFunction"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterGardeBexFunction([NotNull] FormulaParser.GardeBexFunctionContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.gardeBexFunction"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitGardeBexFunction([NotNull] FormulaParser.GardeBexFunctionContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.simpleFunctionMainEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSimpleFunctionMainEntity([NotNull] FormulaParser.SimpleFunctionMainEntityContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.simpleFunctionMainEntity"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSimpleFunctionMainEntity([NotNull] FormulaParser.SimpleFunctionMainEntityContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.simpleFunctionStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSimpleFunctionStatement([NotNull] FormulaParser.SimpleFunctionStatementContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.simpleFunctionStatement"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSimpleFunctionStatement([NotNull] FormulaParser.SimpleFunctionStatementContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.constantsBoolFunctions"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterConstantsBoolFunctions([NotNull] FormulaParser.ConstantsBoolFunctionsContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.constantsBoolFunctions"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitConstantsBoolFunctions([NotNull] FormulaParser.ConstantsBoolFunctionsContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mathFloor"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMathFloor([NotNull] FormulaParser.MathFloorContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mathFloor"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMathFloor([NotNull] FormulaParser.MathFloorContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mathRound"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMathRound([NotNull] FormulaParser.MathRoundContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mathRound"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMathRound([NotNull] FormulaParser.MathRoundContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mathCeil"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMathCeil([NotNull] FormulaParser.MathCeilContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mathCeil"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMathCeil([NotNull] FormulaParser.MathCeilContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mathMod"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMathMod([NotNull] FormulaParser.MathModContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mathMod"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMathMod([NotNull] FormulaParser.MathModContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.mathFabs"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMathFabs([NotNull] FormulaParser.MathFabsContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.mathFabs"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMathFabs([NotNull] FormulaParser.MathFabsContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringInput"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringInput([NotNull] FormulaParser.StringInputContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringInput"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringInput([NotNull] FormulaParser.StringInputContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringLeft"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringLeft([NotNull] FormulaParser.StringLeftContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringLeft"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringLeft([NotNull] FormulaParser.StringLeftContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringRight"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringRight([NotNull] FormulaParser.StringRightContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringRight"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringRight([NotNull] FormulaParser.StringRightContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringMid"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringMid([NotNull] FormulaParser.StringMidContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringMid"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringMid([NotNull] FormulaParser.StringMidContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringLtrim"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringLtrim([NotNull] FormulaParser.StringLtrimContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringLtrim"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringLtrim([NotNull] FormulaParser.StringLtrimContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringRtrim"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringRtrim([NotNull] FormulaParser.StringRtrimContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringRtrim"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringRtrim([NotNull] FormulaParser.StringRtrimContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringTrim"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringTrim([NotNull] FormulaParser.StringTrimContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringTrim"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringTrim([NotNull] FormulaParser.StringTrimContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringUpper"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringUpper([NotNull] FormulaParser.StringUpperContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringUpper"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringUpper([NotNull] FormulaParser.StringUpperContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringLower"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringLower([NotNull] FormulaParser.StringLowerContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringLower"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringLower([NotNull] FormulaParser.StringLowerContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringCapitalize"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringCapitalize([NotNull] FormulaParser.StringCapitalizeContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringCapitalize"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringCapitalize([NotNull] FormulaParser.StringCapitalizeContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringLen"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringLen([NotNull] FormulaParser.StringLenContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringLen"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringLen([NotNull] FormulaParser.StringLenContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringReplace"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringReplace([NotNull] FormulaParser.StringReplaceContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringReplace"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringReplace([NotNull] FormulaParser.StringReplaceContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.stringSubfield"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterStringSubfield([NotNull] FormulaParser.StringSubfieldContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.stringSubfield"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitStringSubfield([NotNull] FormulaParser.StringSubfieldContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.concatAggregationFunction"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterConcatAggregationFunction([NotNull] FormulaParser.ConcatAggregationFunctionContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.concatAggregationFunction"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitConcatAggregationFunction([NotNull] FormulaParser.ConcatAggregationFunctionContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.delimeter"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDelimeter([NotNull] FormulaParser.DelimeterContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.delimeter"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDelimeter([NotNull] FormulaParser.DelimeterContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.sortWeight"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterSortWeight([NotNull] FormulaParser.SortWeightContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.sortWeight"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitSortWeight([NotNull] FormulaParser.SortWeightContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.constants"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterConstants([NotNull] FormulaParser.ConstantsContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.constants"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitConstants([NotNull] FormulaParser.ConstantsContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.dateInput"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDateInput([NotNull] FormulaParser.DateInputContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.dateInput"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDateInput([NotNull] FormulaParser.DateInputContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.formatInput"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterFormatInput([NotNull] FormulaParser.FormatInputContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.formatInput"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitFormatInput([NotNull] FormulaParser.FormatInputContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.dateFunction"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDateFunction([NotNull] FormulaParser.DateFunctionContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.dateFunction"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDateFunction([NotNull] FormulaParser.DateFunctionContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.date"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterDate([NotNull] FormulaParser.DateContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.date"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitDate([NotNull] FormulaParser.DateContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.today"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterToday([NotNull] FormulaParser.TodayContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.today"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitToday([NotNull] FormulaParser.TodayContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.addMonth"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAddMonth([NotNull] FormulaParser.AddMonthContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.addMonth"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAddMonth([NotNull] FormulaParser.AddMonthContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.addYears"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterAddYears([NotNull] FormulaParser.AddYearsContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.addYears"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitAddYears([NotNull] FormulaParser.AddYearsContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.intervalLabel"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIntervalLabel([NotNull] FormulaParser.IntervalLabelContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.intervalLabel"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIntervalLabel([NotNull] FormulaParser.IntervalLabelContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.intervalPlusMinus"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterIntervalPlusMinus([NotNull] FormulaParser.IntervalPlusMinusContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.intervalPlusMinus"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitIntervalPlusMinus([NotNull] FormulaParser.IntervalPlusMinusContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.typeInterval"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterTypeInterval([NotNull] FormulaParser.TypeIntervalContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.typeInterval"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitTypeInterval([NotNull] FormulaParser.TypeIntervalContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.quarterStart"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterQuarterStart([NotNull] FormulaParser.QuarterStartContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.quarterStart"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitQuarterStart([NotNull] FormulaParser.QuarterStartContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.quarterEnd"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterQuarterEnd([NotNull] FormulaParser.QuarterEndContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.quarterEnd"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitQuarterEnd([NotNull] FormulaParser.QuarterEndContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.yearStart"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterYearStart([NotNull] FormulaParser.YearStartContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.yearStart"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitYearStart([NotNull] FormulaParser.YearStartContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.yearEnd"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterYearEnd([NotNull] FormulaParser.YearEndContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.yearEnd"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitYearEnd([NotNull] FormulaParser.YearEndContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.monthStart"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMonthStart([NotNull] FormulaParser.MonthStartContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.monthStart"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMonthStart([NotNull] FormulaParser.MonthStartContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.monthEnd"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMonthEnd([NotNull] FormulaParser.MonthEndContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.monthEnd"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMonthEnd([NotNull] FormulaParser.MonthEndContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.now"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterNow([NotNull] FormulaParser.NowContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.now"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitNow([NotNull] FormulaParser.NowContext context) { }

    /// <summary>
    /// Enter a parse tree produced by <see cref="FormulaParser.makeDate"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void EnterMakeDate([NotNull] FormulaParser.MakeDateContext context) { }
    /// <summary>
    /// Exit a parse tree produced by <see cref="FormulaParser.makeDate"/>.
    /// <para>The default implementation does nothing.</para>
    /// </summary>
    /// <param name="context">The parse tree.</param>
    public virtual void ExitMakeDate([NotNull] FormulaParser.MakeDateContext context) { }

    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void EnterEveryRule([NotNull] ParserRuleContext context) { }
    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void ExitEveryRule([NotNull] ParserRuleContext context) { }
    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void VisitTerminal([NotNull] ITerminalNode node) { }
    /// <inheritdoc/>
    /// <remarks>The default implementation does nothing.</remarks>
    public virtual void VisitErrorNode([NotNull] IErrorNode node) { }
}
