/*
 * Prepares query inputs for the database handler. It trims a total expression's grouping to fields
 * that are also in a group-by map. It appends a formula measure to the "values" entry of a data
 * config map. It also splits an ordered transformation list into runs.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Helpers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using GraphDataConfigSchemaType = ZaldeTec.Database.Models.Enums.GraphDataConfigSchemaType;
using DataSetTransformationType = ZaldeTec.SerializationTypes.Enums.DataSetTransformationType;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace ZaldeTec.DataHandlers;

public abstract partial class AbstractDatabaseHandler : AbstractDataHandler, IDatabaseSource
{
	// ExpressionBuilder is declared in AbstractDatabaseHandler.cs (the same property)

	private Dictionary<int, string> GetGroupByWithTotal(ITotalExpression totalExpressionProperties,
		Dictionary<int, string> groupBy)
	{
		// These are the total groupings whose key matches no group-by key; with group-by keys
		// {1,2} and total keys {2,3}, this is {3}.
		var notContains = totalExpressionProperties.TotalGrouping.Where(totalGroup =>
			groupBy.All(fieldId => totalGroup.Key != fieldId.Key)).ToList();
		// This overwrites TotalGrouping on the passed object, so the caller also sees the trimmed
		// list, {2} in the example.
		totalExpressionProperties.TotalGrouping = totalExpressionProperties.TotalGrouping.Where(w => !notContains.Contains(w)).ToList();
		// Keeps only the group-by entries whose key survived in TotalGrouping, giving key 2 here;
		// an empty TotalGrouping yields an empty dictionary.
		return groupBy.Where(w => totalExpressionProperties.TotalGrouping.Any(tg => tg.Key == w.Key)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
	}

	/// <summary>
	/// Wraps the expression as a formula item titled by its alias. The cast to IAliasableExpression
	/// throws InvalidCastException for properties that do not implement it.
	/// </summary>
	public void AddFormulaInDataConfig(
		Dictionary<string, DataConfig> inputDataConfig,
		IBaseExpressionProperties expressionProperties,
		int applicationId,
		IEnumerable<int> aggregateFieldDataSetIds)
	{
		var expression = string.Empty;
		// Only value expressions carry formula text; any other kind leaves the formula empty.
		if (expressionProperties is IValueExpression basicProperties)
		{
			expression = basicProperties.Expression;
		}

		var aliasExpression = ((IAliasableExpression)expressionProperties).AliasExpression;
		var fieldIds = new List<int>();
		// Caller-supplied ids win; otherwise ids are read from the formula after alias resolution,
		// and an empty formula gives none.
		if (aggregateFieldDataSetIds != null)
		{
			fieldIds.AddRange(aggregateFieldDataSetIds);
		}
		else
		{
			fieldIds = string.IsNullOrEmpty(expression) ? [] : [.. FormulaFieldsService.GetAggregationFieldIdsFromFormula(FormulaFieldsService.GetFormulaWithAlias(expression, applicationId), applicationId)];
		}

		var measureDataConfigItem = new DataConfigItem(ConfigValueType.formula, new DataConfigItemProperties
		{
			Title = aliasExpression,
			Formula = expression,
			FieldIds = fieldIds.ToArray(),
			FormulaExpressionPropertiesList = [expressionProperties],
		});
		// An existing "values" entry receives the item; otherwise a new measures entry is created
		// holding just this item.
		if (inputDataConfig.TryGetValue("values", out var measuresConfig))
		{
			inputDataConfig["values"].Data.Add(measureDataConfigItem);
		}
		else
		{
			inputDataConfig.Add("values", new DataConfig(GraphDataConfigSchemaType.measures, [measureDataConfigItem]));
		}
	}

	/// <summary>
	/// Consecutive transformations of the same type merge only for rename and change_type; every
	/// other transformation forms its own group, so [rename, rename, change_type] gives [[rename,
	/// rename], [change_type]]. First() throws on an empty list.
	/// </summary>
	internal static List<List<DataSetTransformationViewModel>> GroupTransformations(List<DataSetTransformationViewModel> transformations)
	{
		var mergedTransformationTypes = new[] { DataSetTransformationType.rename, DataSetTransformationType.change_type };
		var transformationsGroups = new List<List<DataSetTransformationViewModel>>();
		var firstTransformation = transformations.First();
		var transformationGroup = new List<DataSetTransformationViewModel> { firstTransformation };
		var prevType = firstTransformation.TransformationType;
		foreach (var transformation in transformations.Skip(1))
		{
			var currentType = transformation.TransformationType;
			// Closes the current group on a type change or when the type is not mergeable.
			if (prevType != currentType || !Array.Exists(mergedTransformationTypes, type => type == currentType))
			{
				transformationsGroups.Add(transformationGroup);
				transformationGroup = [];
			}
			transformationGroup.Add(transformation);
			prevType = currentType;
		}
		if (transformationGroup.Any())
		{
			transformationsGroups.Add(transformationGroup);
		}
		return transformationsGroups;
	}
}
