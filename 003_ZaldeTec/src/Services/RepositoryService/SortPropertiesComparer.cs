/*
 * Decides whether a sort setting refers to a given stored dashboard field. Dimension settings are
 * matched against dimension fields and formula-measure settings against measure fields, and any
 * other pairing gives false.
 */
using System;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Services.RepositoryService;

	/// <summary>
	/// Сравнение свойства сортировки с дш поля
	/// </summary>
	public static class SortPropertiesComparer
	{
		public static bool Equals(ISortProperties property, IFieldRepositoryModel field)
		{
			return property switch
				   {
					   SortDimensionProperties sortDimensionProperty when field is DimensionRepositoryModel dimensionRepositoryModel
						   => CompareDimension(sortDimensionProperty, dimensionRepositoryModel),
					   SortMeasureFormulaProperties sortMeasureFormulaProperty when field is IMeasureRepositoryModel measureRepositoryModel
						   => CompareMeasure(sortMeasureFormulaProperty, measureRepositoryModel),
					   _ => false
				   };
		}

		private static bool CompareDimension(SortDimensionProperties property, DimensionRepositoryModel field)
		{
			// The conditional operator binds looser than &&, so all three checks form the
			// condition. Example: SavedField, equal title and Id 7 give true only when
			// DataSetFieldIds[0] is 7.
			return property.Type == TypePropertiesValue.SavedField &&
				string.Equals(property.Title, field.Title, StringComparison.Ordinal) &&
				property.Id.HasValue
				? field.DataSetFieldIds[0] == property.Id.Value
				: false;
		}

		private static bool CompareMeasure(SortMeasureFormulaProperties property, IMeasureRepositoryModel field)
		{
			if (property.Type != TypePropertiesValue.ExpressionField)
				return false;

			if (field is PublicMeasureRepositoryModel)
			{
				// Public measures match by expression id alone. A null or non-positive Id never
				// matches, even if ExpressionId is also null.
				return property.Id is > 0 && property.Id == field.ExpressionId;
			}
			else
			{
				// Other measures match by content. Title must match exactly, including case, while
				// the formula text ignores case.
				return string.Equals(property.Title, field.Title, StringComparison.Ordinal) &&
					property.IsSqlMode == field.IsSqlMode &&
					string.Equals(property.Formula, field.Formula, StringComparison.OrdinalIgnoreCase);
			}
		}
	}
