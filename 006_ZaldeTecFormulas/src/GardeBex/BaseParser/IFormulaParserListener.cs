#pragma warning disable 0162
#pragma warning disable 0219
#pragma warning disable 1591
#pragma warning disable 419

using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Atn;

using DFA = Antlr4.Runtime.Dfa.DFA;
using Antlr4.Runtime.Tree;

namespace ZaldeTec.Formulas.GardeBex.BaseParser {
using System.Collections;
using DictionaryEntry=System.Collections.DictionaryEntry;
using Regex=System.Text.RegularExpressions.Regex;


using Antlr4.Runtime.Misc;

/// <summary>
/// This interface defines a complete listener for a parse tree produced by
/// <see cref="FormulaParser"/>.
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("ANTLR", "4.13.2")]
[System.CLSCompliant(false)]
public interface IFormulaParserListener : IParseTreeListener {
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExpression([NotNull] FormulaParser.ExpressionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.expression"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExpression([NotNull] FormulaParser.ExpressionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.exprStatementLabel"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExprStatementLabel([NotNull] FormulaParser.ExprStatementLabelContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.exprStatementLabel"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExprStatementLabel([NotNull] FormulaParser.ExprStatementLabelContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ampersandExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAmpersandExpr([NotNull] FormulaParser.AmpersandExprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ampersandExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAmpersandExpr([NotNull] FormulaParser.AmpersandExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.unaryStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterUnaryStatement([NotNull] FormulaParser.UnaryStatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.unaryStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitUnaryStatement([NotNull] FormulaParser.UnaryStatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.binaryStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterBinaryStatement([NotNull] FormulaParser.BinaryStatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.binaryStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitBinaryStatement([NotNull] FormulaParser.BinaryStatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.simpleStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimpleStatement([NotNull] FormulaParser.SimpleStatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.simpleStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimpleStatement([NotNull] FormulaParser.SimpleStatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.exprSimple"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterExprSimple([NotNull] FormulaParser.ExprSimpleContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.exprSimple"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitExprSimple([NotNull] FormulaParser.ExprSimpleContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.embeddedExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEmbeddedExpr([NotNull] FormulaParser.EmbeddedExprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.embeddedExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEmbeddedExpr([NotNull] FormulaParser.EmbeddedExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifOperation"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfOperation([NotNull] FormulaParser.IfOperationContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifOperation"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfOperation([NotNull] FormulaParser.IfOperationContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.plus_or_minus"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterPlus_or_minus([NotNull] FormulaParser.Plus_or_minusContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.plus_or_minus"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitPlus_or_minus([NotNull] FormulaParser.Plus_or_minusContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.multiply_or_division"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMultiply_or_division([NotNull] FormulaParser.Multiply_or_divisionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.multiply_or_division"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMultiply_or_division([NotNull] FormulaParser.Multiply_or_divisionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.number"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNumber([NotNull] FormulaParser.NumberContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.number"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNumber([NotNull] FormulaParser.NumberContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterString([NotNull] FormulaParser.StringContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.string"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitString([NotNull] FormulaParser.StringContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.simpleEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimpleEntity([NotNull] FormulaParser.SimpleEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.simpleEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimpleEntity([NotNull] FormulaParser.SimpleEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfFunc([NotNull] FormulaParser.IfFuncContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfFunc([NotNull] FormulaParser.IfFuncContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.@if"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIf([NotNull] FormulaParser.IfContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.@if"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIf([NotNull] FormulaParser.IfContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.embeddedIf"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEmbeddedIf([NotNull] FormulaParser.EmbeddedIfContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.embeddedIf"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEmbeddedIf([NotNull] FormulaParser.EmbeddedIfContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifConditionExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfConditionExpr([NotNull] FormulaParser.IfConditionExprContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifConditionExpr"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfConditionExpr([NotNull] FormulaParser.IfConditionExprContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifConditionExprWithEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfConditionExprWithEntity([NotNull] FormulaParser.IfConditionExprWithEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifConditionExprWithEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfConditionExprWithEntity([NotNull] FormulaParser.IfConditionExprWithEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifConditionBoolFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfConditionBoolFunc([NotNull] FormulaParser.IfConditionBoolFuncContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifConditionBoolFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfConditionBoolFunc([NotNull] FormulaParser.IfConditionBoolFuncContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifTrue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfTrue([NotNull] FormulaParser.IfTrueContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifTrue"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfTrue([NotNull] FormulaParser.IfTrueContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.ifFalse"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIfFalse([NotNull] FormulaParser.IfFalseContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.ifFalse"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIfFalse([NotNull] FormulaParser.IfFalseContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggregateBegin"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggregateBegin([NotNull] FormulaParser.AggregateBeginContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggregateBegin"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggregateBegin([NotNull] FormulaParser.AggregateBeginContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggregateFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggregateFunc([NotNull] FormulaParser.AggregateFuncContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggregateFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggregateFunc([NotNull] FormulaParser.AggregateFuncContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggrStat"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggrStat([NotNull] FormulaParser.AggrStatContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggrStat"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggrStat([NotNull] FormulaParser.AggrStatContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggrOp"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggrOp([NotNull] FormulaParser.AggrOpContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggrOp"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggrOp([NotNull] FormulaParser.AggrOpContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggrGardeBexFuncStat"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggrGardeBexFuncStat([NotNull] FormulaParser.AggrGardeBexFuncStatContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggrGardeBexFuncStat"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggrGardeBexFuncStat([NotNull] FormulaParser.AggrGardeBexFuncStatContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggrOperation"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggrOperation([NotNull] FormulaParser.AggrOperationContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggrOperation"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggrOperation([NotNull] FormulaParser.AggrOperationContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.entityAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEntityAggrElement([NotNull] FormulaParser.EntityAggrElementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.entityAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEntityAggrElement([NotNull] FormulaParser.EntityAggrElementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.embeddedAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEmbeddedAggrElement([NotNull] FormulaParser.EmbeddedAggrElementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.embeddedAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEmbeddedAggrElement([NotNull] FormulaParser.EmbeddedAggrElementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.numberAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNumberAggrElement([NotNull] FormulaParser.NumberAggrElementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.numberAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNumberAggrElement([NotNull] FormulaParser.NumberAggrElementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mathFunctionAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMathFunctionAggrElement([NotNull] FormulaParser.MathFunctionAggrElementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mathFunctionAggrElement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMathFunctionAggrElement([NotNull] FormulaParser.MathFunctionAggrElementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggrGardeBexFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggrGardeBexFunc([NotNull] FormulaParser.AggrGardeBexFuncContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggrGardeBexFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggrGardeBexFunc([NotNull] FormulaParser.AggrGardeBexFuncContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.distinctEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDistinctEntity([NotNull] FormulaParser.DistinctEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.distinctEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDistinctEntity([NotNull] FormulaParser.DistinctEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.entityWithDistinct"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEntityWithDistinct([NotNull] FormulaParser.EntityWithDistinctContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.entityWithDistinct"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEntityWithDistinct([NotNull] FormulaParser.EntityWithDistinctContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.entityField"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterEntityField([NotNull] FormulaParser.EntityFieldContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.entityField"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitEntityField([NotNull] FormulaParser.EntityFieldContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.aggrArgs"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAggrArgs([NotNull] FormulaParser.AggrArgsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.aggrArgs"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAggrArgs([NotNull] FormulaParser.AggrArgsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.filtersWithEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFiltersWithEntity([NotNull] FormulaParser.FiltersWithEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.filtersWithEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFiltersWithEntity([NotNull] FormulaParser.FiltersWithEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.filtersWithEntityAndIdentifiers"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFiltersWithEntityAndIdentifiers([NotNull] FormulaParser.FiltersWithEntityAndIdentifiersContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.filtersWithEntityAndIdentifiers"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFiltersWithEntityAndIdentifiers([NotNull] FormulaParser.FiltersWithEntityAndIdentifiersContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.filtersOnlyIdentifiers"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFiltersOnlyIdentifiers([NotNull] FormulaParser.FiltersOnlyIdentifiersContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.filtersOnlyIdentifiers"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFiltersOnlyIdentifiers([NotNull] FormulaParser.FiltersOnlyIdentifiersContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.filterWithIncludeValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFilterWithIncludeValues([NotNull] FormulaParser.FilterWithIncludeValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.filterWithIncludeValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFilterWithIncludeValues([NotNull] FormulaParser.FilterWithIncludeValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.filterWithExcludeValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFilterWithExcludeValues([NotNull] FormulaParser.FilterWithExcludeValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.filterWithExcludeValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFilterWithExcludeValues([NotNull] FormulaParser.FilterWithExcludeValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.filterWithoutValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFilterWithoutValues([NotNull] FormulaParser.FilterWithoutValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.filterWithoutValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFilterWithoutValues([NotNull] FormulaParser.FilterWithoutValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.groupFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGroupFunc([NotNull] FormulaParser.GroupFuncContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.groupFunc"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGroupFunc([NotNull] FormulaParser.GroupFuncContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.total_group"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTotal_group([NotNull] FormulaParser.Total_groupContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.total_group"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTotal_group([NotNull] FormulaParser.Total_groupContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.groupBy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGroupBy([NotNull] FormulaParser.GroupByContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.groupBy"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGroupBy([NotNull] FormulaParser.GroupByContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.arrayValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterArrayValues([NotNull] FormulaParser.ArrayValuesContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.arrayValues"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitArrayValues([NotNull] FormulaParser.ArrayValuesContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterValue([NotNull] FormulaParser.ValueContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.value"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitValue([NotNull] FormulaParser.ValueContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.refFormula"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterRefFormula([NotNull] FormulaParser.RefFormulaContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.refFormula"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitRefFormula([NotNull] FormulaParser.RefFormulaContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.setEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSetEntity([NotNull] FormulaParser.SetEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.setEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSetEntity([NotNull] FormulaParser.SetEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mainEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMainEntity([NotNull] FormulaParser.MainEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mainEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMainEntity([NotNull] FormulaParser.MainEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.variable"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVariable([NotNull] FormulaParser.VariableContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.variable"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVariable([NotNull] FormulaParser.VariableContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.variableConstant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVariableConstant([NotNull] FormulaParser.VariableConstantContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.variableConstant"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVariableConstant([NotNull] FormulaParser.VariableConstantContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.variableText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterVariableText([NotNull] FormulaParser.VariableTextContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.variableText"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitVariableText([NotNull] FormulaParser.VariableTextContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.char"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterChar([NotNull] FormulaParser.CharContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.char"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitChar([NotNull] FormulaParser.CharContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.getSelectedCount"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGetSelectedCount([NotNull] FormulaParser.GetSelectedCountContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.getSelectedCount"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGetSelectedCount([NotNull] FormulaParser.GetSelectedCountContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.getFieldSelection"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGetFieldSelection([NotNull] FormulaParser.GetFieldSelectionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.getFieldSelection"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGetFieldSelection([NotNull] FormulaParser.GetFieldSelectionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.gardeBexFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterGardeBexFunction([NotNull] FormulaParser.GardeBexFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.gardeBexFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitGardeBexFunction([NotNull] FormulaParser.GardeBexFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.simpleFunctionMainEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimpleFunctionMainEntity([NotNull] FormulaParser.SimpleFunctionMainEntityContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.simpleFunctionMainEntity"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimpleFunctionMainEntity([NotNull] FormulaParser.SimpleFunctionMainEntityContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.simpleFunctionStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSimpleFunctionStatement([NotNull] FormulaParser.SimpleFunctionStatementContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.simpleFunctionStatement"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSimpleFunctionStatement([NotNull] FormulaParser.SimpleFunctionStatementContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.constantsBoolFunctions"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstantsBoolFunctions([NotNull] FormulaParser.ConstantsBoolFunctionsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.constantsBoolFunctions"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstantsBoolFunctions([NotNull] FormulaParser.ConstantsBoolFunctionsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mathFloor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMathFloor([NotNull] FormulaParser.MathFloorContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mathFloor"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMathFloor([NotNull] FormulaParser.MathFloorContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mathRound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMathRound([NotNull] FormulaParser.MathRoundContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mathRound"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMathRound([NotNull] FormulaParser.MathRoundContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mathCeil"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMathCeil([NotNull] FormulaParser.MathCeilContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mathCeil"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMathCeil([NotNull] FormulaParser.MathCeilContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mathMod"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMathMod([NotNull] FormulaParser.MathModContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mathMod"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMathMod([NotNull] FormulaParser.MathModContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.mathFabs"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMathFabs([NotNull] FormulaParser.MathFabsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.mathFabs"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMathFabs([NotNull] FormulaParser.MathFabsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringInput"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringInput([NotNull] FormulaParser.StringInputContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringInput"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringInput([NotNull] FormulaParser.StringInputContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringLeft"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringLeft([NotNull] FormulaParser.StringLeftContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringLeft"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringLeft([NotNull] FormulaParser.StringLeftContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringRight"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringRight([NotNull] FormulaParser.StringRightContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringRight"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringRight([NotNull] FormulaParser.StringRightContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringMid"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringMid([NotNull] FormulaParser.StringMidContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringMid"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringMid([NotNull] FormulaParser.StringMidContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringLtrim"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringLtrim([NotNull] FormulaParser.StringLtrimContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringLtrim"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringLtrim([NotNull] FormulaParser.StringLtrimContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringRtrim"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringRtrim([NotNull] FormulaParser.StringRtrimContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringRtrim"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringRtrim([NotNull] FormulaParser.StringRtrimContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringTrim"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringTrim([NotNull] FormulaParser.StringTrimContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringTrim"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringTrim([NotNull] FormulaParser.StringTrimContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringUpper"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringUpper([NotNull] FormulaParser.StringUpperContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringUpper"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringUpper([NotNull] FormulaParser.StringUpperContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringLower"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringLower([NotNull] FormulaParser.StringLowerContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringLower"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringLower([NotNull] FormulaParser.StringLowerContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringCapitalize"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringCapitalize([NotNull] FormulaParser.StringCapitalizeContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringCapitalize"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringCapitalize([NotNull] FormulaParser.StringCapitalizeContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringLen"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringLen([NotNull] FormulaParser.StringLenContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringLen"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringLen([NotNull] FormulaParser.StringLenContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringReplace"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringReplace([NotNull] FormulaParser.StringReplaceContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringReplace"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringReplace([NotNull] FormulaParser.StringReplaceContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.stringSubfield"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterStringSubfield([NotNull] FormulaParser.StringSubfieldContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.stringSubfield"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitStringSubfield([NotNull] FormulaParser.StringSubfieldContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.concatAggregationFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConcatAggregationFunction([NotNull] FormulaParser.ConcatAggregationFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.concatAggregationFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConcatAggregationFunction([NotNull] FormulaParser.ConcatAggregationFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.delimeter"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDelimeter([NotNull] FormulaParser.DelimeterContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.delimeter"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDelimeter([NotNull] FormulaParser.DelimeterContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.sortWeight"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterSortWeight([NotNull] FormulaParser.SortWeightContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.sortWeight"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitSortWeight([NotNull] FormulaParser.SortWeightContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.constants"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterConstants([NotNull] FormulaParser.ConstantsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.constants"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitConstants([NotNull] FormulaParser.ConstantsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.dateInput"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDateInput([NotNull] FormulaParser.DateInputContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.dateInput"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDateInput([NotNull] FormulaParser.DateInputContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.formatInput"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterFormatInput([NotNull] FormulaParser.FormatInputContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.formatInput"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitFormatInput([NotNull] FormulaParser.FormatInputContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.dateFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDateFunction([NotNull] FormulaParser.DateFunctionContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.dateFunction"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDateFunction([NotNull] FormulaParser.DateFunctionContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.date"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterDate([NotNull] FormulaParser.DateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.date"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitDate([NotNull] FormulaParser.DateContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.today"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterToday([NotNull] FormulaParser.TodayContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.today"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitToday([NotNull] FormulaParser.TodayContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.addMonth"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAddMonth([NotNull] FormulaParser.AddMonthContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.addMonth"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAddMonth([NotNull] FormulaParser.AddMonthContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.addYears"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterAddYears([NotNull] FormulaParser.AddYearsContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.addYears"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitAddYears([NotNull] FormulaParser.AddYearsContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.intervalLabel"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIntervalLabel([NotNull] FormulaParser.IntervalLabelContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.intervalLabel"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIntervalLabel([NotNull] FormulaParser.IntervalLabelContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.intervalPlusMinus"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterIntervalPlusMinus([NotNull] FormulaParser.IntervalPlusMinusContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.intervalPlusMinus"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitIntervalPlusMinus([NotNull] FormulaParser.IntervalPlusMinusContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.typeInterval"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterTypeInterval([NotNull] FormulaParser.TypeIntervalContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.typeInterval"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitTypeInterval([NotNull] FormulaParser.TypeIntervalContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.quarterStart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterQuarterStart([NotNull] FormulaParser.QuarterStartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.quarterStart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitQuarterStart([NotNull] FormulaParser.QuarterStartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.quarterEnd"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterQuarterEnd([NotNull] FormulaParser.QuarterEndContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.quarterEnd"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitQuarterEnd([NotNull] FormulaParser.QuarterEndContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.yearStart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterYearStart([NotNull] FormulaParser.YearStartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.yearStart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitYearStart([NotNull] FormulaParser.YearStartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.yearEnd"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterYearEnd([NotNull] FormulaParser.YearEndContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.yearEnd"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitYearEnd([NotNull] FormulaParser.YearEndContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.monthStart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMonthStart([NotNull] FormulaParser.MonthStartContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.monthStart"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMonthStart([NotNull] FormulaParser.MonthStartContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.monthEnd"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMonthEnd([NotNull] FormulaParser.MonthEndContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.monthEnd"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMonthEnd([NotNull] FormulaParser.MonthEndContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.now"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterNow([NotNull] FormulaParser.NowContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.now"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitNow([NotNull] FormulaParser.NowContext context);
	/// <summary>
	/// Enter a parse tree produced by <see cref="FormulaParser.makeDate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void EnterMakeDate([NotNull] FormulaParser.MakeDateContext context);
	/// <summary>
	/// Exit a parse tree produced by <see cref="FormulaParser.makeDate"/>.
	/// </summary>
	/// <param name="context">The parse tree.</param>
	void ExitMakeDate([NotNull] FormulaParser.MakeDateContext context);
}
} // namespace ZaldeTec.Formulas.GardeBex.BaseParser
