/*
 * Builds expression-property objects for aggregate statements and field-selection expressions
 * while walking the formula tree. For an aggregate statement, each filter and total entity is
 * resolved to a field through the formulas service. Filters become bare field ids, value lists
 * with an include or exclude type, or compare conditions joined by AND or OR. A total adds its
 * dimension entities. These collections are flattened into an underscore-joined formula key and
 * passed to one of four property types, chosen by whether totals and filters are present. Both
 * Visit methods skip nodes whose hash is already marked visited, append to _propertiesList, and
 * then mark the node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaldeTec.Core;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.ExpressionProperties;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Formulas;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Collections;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Enums;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Expressions;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.CompareValues;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Primitives.Entities;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements;
using ZaldeTec.Formulas.GardeBex.AST.ASTNodes.Statements.PartAggregateStatements;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;

namespace ZaldeTec.Formulas.Visitors;

public sealed partial class OldFormulaVisitor : ASTTreeVisitor
{
	private IBaseExpressionProperties GetExpressionForStatementAggrGardeBex(IFormulasService service, int id, AggregateStatementWithAggrGardeBexAstNode node)
	{
		// Upper-casing lets the SUM/COUNT check below match regardless of how the function was
		// written; the value is null when the parent is not an aggregation-function node.
		var aggregateFunction = (node.Parent as AggregationFunctionASTNode)?.AggregateFunction.ToUpper();
		using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope(title: "Getting expression for statement Aggr GardeBex");
		traceLogScope.Log($"Aggregate function: '{aggregateFunction}'");
		var total = false;
		var entities = new List<KeyValuePair<int, string>>();
		var filters = new List<int>();
		var filtersValuesList = new List<List<DataConfigItem>>();
		// Stays Dollar unless any filter is a OneFilterASTNode, which switches it to _1 for the
		// rest of the statement and also forces a set-analysis result even without filter values.
		var supportChildrenOfFilterValues = Identifiers.Dollar;
		if (node.Statements != null)
		{
			foreach (var statement in node.Statements.Items)
			{
				switch (statement.StatementType)
				{
					case StatementASTNodeEnum.Filter:
						var filterAstNode = (FilterASTNode)statement;
						if (filterAstNode is OneFilterASTNode)
						{
							supportChildrenOfFilterValues = Identifiers._1;
						}
						if (filterAstNode.Entity != null)
						{
							// Entity tuples are passed to GetField as (Item2, Item1, app id);
							// Item2 is also used as the title.
							var field = service.GetField(filterAstNode.Entity.Value.Item2, filterAstNode.Entity.Value.Item1, id);

							var dataConfigItem = new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties { Id = field.Id, Title = filterAstNode.Entity.Value.Item2, Values = new List<string>() });

							// A filter without values is kept only as a field id in filters; one
							// with values becomes a DataConfigItem in filtersValuesList.
							if (filterAstNode.FilterValues != null)
							{
								dataConfigItem.Properties.FilterType = filterAstNode.FilterValues.IsInclude ? FilterType.@in : FilterType.notin;

								var needProcessAdditionally = false;

								foreach (var value in filterAstNode.FilterValues?.Values?.Items)
								{
									// Plain values are stored as strings, numbers in invariant
									// culture so the decimal separator is always a dot, e.g. 2.5
									// becomes "2.5".
									if (value is StringASTNode stringValue)
									{
										dataConfigItem.Properties.Values.Add(stringValue.Value);
									}
									else if (value is NumberASTNode number)
									{
										dataConfigItem.Properties.Values.Add(number.Value.ToString(CultureInfo.InvariantCulture));
									}
									else if (value is UnaryNegativeOperatorAstNode negativeValue)
									{
										// A negated number is rebuilt by prefixing "-" to its
										// operand, e.g. -(3) becomes "-3"; other negated operands
										// add nothing.
										if (negativeValue.Children.FirstOrDefault() is NumberASTNode negativeNumber)
										{
											dataConfigItem.Properties.Values.Add("-" + negativeNumber.Value.ToString(CultureInfo.InvariantCulture));
										}
									}
									else if (value is VariableExpressionASTNode variable)
									{
										// Visiting the variable first is what the following lookup
										// relies on, since _variableConstValue is read by the
										// node's hash with children.
										variable.Access(this);
										dataConfigItem.Properties.Values.Add(_variableConstValue[variable.GetHashNodeWithChildren()]);
									}
									else if (value is CompareIntValueAstNode or CompareDoubleValueAstNode or CompareDateTimeValueAstNode or CompareUnknownValueAstNode or ComplexCompareASTNode or CompareVariableValueAstNode)
									{
										// Compare conditions are not added here; they are
										// collected in a second pass over the same values.
										needProcessAdditionally = true;
									}
								}

								if (needProcessAdditionally)
								{
									// Only compare and complex-compare nodes are kept, so plain
									// values mixed into the same filter are dropped from the
									// result of this branch.
									var items = filterAstNode.FilterValues.Values!.Items.Where(x => x is ICompareValueAstNode or ComplexCompareASTNode).ToList();
									var dataConfigItemList = new List<DataConfigItem>();
									// counter decides the Join: the first condition gets null and
									// later ones get AND, or OR inside a complex compare. For
									// example, values >5 and <10 give joins null, AND.
									var counter = 0;
									foreach (var item in items)
									{
										if (item is CompareVariableValueAstNode compareVariableValueAstNode)
										{
											var node1 = compareVariableValueAstNode.GetNode();
											node1.Access(this);
											dataConfigItemList.Add(new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
											{
												FilterType = GetFilterType(compareVariableValueAstNode.GetOperator()),
												Id = field.Id,
												Join = counter != 0 ? JoinType.AND : null,
												Values = new List<string>() { _variableConstValue[node1.GetHashNodeWithChildren()] }
											}));
										}
										else if (item is ICompareValueAstNode compareValue)
										{
											dataConfigItemList.Add(new DataConfigItem(ConfigValueType.field, new DataConfigItemProperties
											{
												FilterType = GetFilterType(compareValue.GetOperator()),
												Id = field.Id,
												Join = counter != 0 ? JoinType.AND : null,
												Values = new List<string>() { compareValue.GetValue() }
											}));
										}
										else if (item is ComplexCompareASTNode complex)
										{
											// Each inner comparison of a complex compare becomes
											// its own item joined by OR, and increments counter.
											// So a complex compare listed first yields joins null,
											// OR, OR.
											foreach (var compare in complex.Items)
											{
												if (compare is CompareVariableValueAstNode comboVariable)
												{
													var node1 = comboVariable.GetNode();
													node1.Access(this);
													dataConfigItemList.Add(new DataConfigItem(ConfigValueType.field,
														new DataConfigItemProperties
														{
															FilterType = GetFilterType(compare.GetOperator()),
															Id = field.Id,
															Join = counter != 0 ? JoinType.OR : null,
															Values = new List<string>() { _variableConstValue[node1.GetHashNodeWithChildren()] }
														}));
												}
												else
												{
													dataConfigItemList.Add(new DataConfigItem(ConfigValueType.field,
														new DataConfigItemProperties
														{
															FilterType = GetFilterType(compare.GetOperator()),
															Id = field.Id,
															Join = counter != 0 ? JoinType.OR : null,
															Values = new List<string>() { compare.GetValue() }
														}));
												}

												counter++;
											}
										}

										// Counted once more after a complex compare, so the item
										// after a two-part complex compare is at counter 3 and
										// joins with AND.
										counter++;
									}

									filtersValuesList.Add(dataConfigItemList);
									// Leaves the switch case, so the compare list replaces the
									// single value item and the add below is skipped for this
									// filter.
									break;
								}
							}

							if (filterAstNode.FilterValues == null)
							{
								filters.Add(dataConfigItem.Properties.Id);
							}
							else
							{
								filtersValuesList.Add(new List<DataConfigItem> { dataConfigItem });
							}
						}


						break;
					case StatementASTNodeEnum.Total:
						total = true;
						// Each total entity maps to (field id, name). ToDictionary throws if two
						// entities resolve to the same field id.
						entities = ((TotalASTNode)statement).Entities?.Items?.Select(x => new KeyValuePair<int, string>(service.GetField(x.Value.Item2, x.Value.Item1, id).Id, x.Value.Item2))
							.ToDictionary(k => k.Key, e => e.Value).ToList();
						break;
				}
			}
		}

		// Example key: SUM with a total on entity Region and a valueless filter on field 7 gives
		// "Outer_Aggr_SUM_True_Region_7"; filter values and then their filter types are appended
		// after.
		var strItems = new List<string> { $"Outer_Aggr_{aggregateFunction}_{total}" };

		strItems.AddRange(entities.Select(s => s.Value));
		strItems.AddRange(filters.Select(item => $"{item}"));
		strItems.AddRange(filtersValuesList.SelectMany(s => s).Select(s => s.Properties.Values).SelectMany(s => s));
		strItems.AddRange(filtersValuesList.SelectMany(s => s).Select(s => GetStringFilterType(s.Properties.FilterType)));

		var formula = string.Join("_", strItems);

		// Only SUM and COUNT are flagged as supported; the property object is still built for
		// every other function.
		var isSupported = aggregateFunction is "SUM" or "COUNT";

		var functionType = FormulaHelper.GetFunctionTypeAggregate(aggregateFunction!);

		// The parent's hash is preferred, so the result is keyed by the enclosing aggregation call
		// when one exists.
		var hashWithChildren = node.Parent?.GetHashNodeWithChildren() ?? node.GetHashNodeWithChildren();

		var dataSetFields = new List<DataSetFieldDTO>();

		var aggregateExpression = new AggregateExpression(string.Empty, aggregateFunction!);
		if (node.Statements != null)
		{
			// Order matters: total plus any filter gives SetAnalysisAndTotal, total alone gives
			// Total, filters alone give SetAnalysis, and no statements at all falls through to
			// Simple.
			if (total)
			{
				if (filters.Count > 0 || filtersValuesList.Count > 0 || supportChildrenOfFilterValues == Identifiers._1)
				{
					return new SetAnalysisAndTotalExpression(node.Level, aggregateExpression, formula, filtersValuesList, filters, entities, isSupported, supportChildrenOfFilterValues, hashWithChildren, dataSetFields, functionType);
				}
			}

			if (total)
			{
				return new TotalExpressionProperties(node.Level, aggregateExpression, formula, entities, isSupported, hashWithChildren, dataSetFields, functionType);
			}

			if (filters.Count > 0 || filtersValuesList.Count > 0 || supportChildrenOfFilterValues == Identifiers._1)
			{
				return new SetAnalysisExpressionProperties(node.Level, aggregateExpression, formula, filtersValuesList, filters, isSupported, supportChildrenOfFilterValues, hashWithChildren, dataSetFields, functionType);
			}
		}

		return new SimpleExpressionProperties(node.Level, aggregateExpression, formula, isSupported, hashWithChildren, dataSetFields, functionType);
	}

	public override void Visit(AggregateStatementWithAggrGardeBexAstNode node)
	{
		using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope(title: "Visit AggregateStatementWithAggrGardeBexAstNode");
		// The check and MarkNodeAsVisited share a hash set, so a node reached twice adds only one
		// entry to _propertiesList.
		if (IsVisitedChildren(node.GetHashNode()))
			return;
		_propertiesList.Add(GetExpressionForStatementAggrGardeBex(_formulasService, _appId, node));
		MarkNodeAsVisited(node.GetHashNode());
	}

	public override void Visit(GetFieldSelectionExpressionAstNode node)
	{
		using var traceLogScope = _traceLogger.DeriveTraceEventsLogScope(title: "Visit GetFieldSelectionExpressionAstNode");
		if (IsVisitedChildren(node.GetHashNode()))
			return;
		var field = _formulasService.GetField(node.SimpleEntityASTNode.Value.Item2, node.SimpleEntityASTNode.Value.Item1, _appId);
		// The id is the first ten characters of the hash of the node's formula text, so identical
		// formula text yields the same id.
		var id = CryptographyHelper.GetHash(node.Formula).Substring(0, 10);
		_propertiesList.Add(new GetFieldSelectedExpressionProperties(node.Level, id, node.SimpleEntityASTNode.Value.Item2, node.SimpleEntityASTNode.Value.Item1, node.Separator, node.MaxValues, node.GetHashNodeWithChildren(), field));
		MarkNodeAsVisited(node.GetHashNode());
	}
}
