/*
 * Builds and adjusts the "flat data config" for a dashboard item, a dictionary from prefixed
 * flat-data keys to typed field or formula properties, and decides whether a user may reach a
 * dashboard. GetFlatDataConfig turns the item's dimension, formula measure and public measure
 * fields into entries. FlatDataConfigFunction and TransformFunction are static helpers that match
 * an existing entry against incoming properties and merge them in. MapToDashboardItem fills in a
 * localized title when the stored one is null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Enums.DataConfigs;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Formulas;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        private Dictionary<string, TypeProperties> GetFlatDataConfig(IEnumerable<IFieldRepositoryModel> fields, int dashboardItemId)
        {

            var flatDataConfig = new Dictionary<string, TypeProperties>();

            // Only the given item's fields with a non-empty key are kept, and DistinctBy keeps the
            // first field seen per raw key, so the Add calls below do not get the same raw key
            // twice. Fields of any type other than the three handled below are ignored.
            var queryableFields = fields
                .Where(w => w.DashboardItemId == dashboardItemId && !string.IsNullOrEmpty(w.FlatDataKey))
                .DistinctBy(f => f.FlatDataKey)
                .ToList();

            // Dimensions are stored as the field kind, with the dataset field id as Id and the
            // dashboard item field id kept separately.
            foreach (var dimension in queryableFields.OfType<DimensionRepositoryModel>())
            {
                flatDataConfig.Add(ConditionalService.GetFlatDataKeyWithPrefix(dimension.FlatDataKey), new TypeProperties(TypePropertiesValue.field, new DimensionDataConfigItemProperties
                {
                    DashboardItemFieldId = dimension.Id,
                    Id = dimension.DataSetFieldId,
                    Title = dimension.Title,
                }));
            }

            foreach (var measureFormula in queryableFields.OfType<MeasureFormulaRepositoryModel>())
            {
                flatDataConfig.Add(ConditionalService.GetFlatDataKeyWithPrefix(measureFormula.FlatDataKey), new TypeProperties(TypePropertiesValue.formula, new MeasureFormulaDataConfigItemProperties
                {
                    DashboardItemFieldId = measureFormula.Id,
                    Formula = measureFormula.Formula,
                    IsSqlMode = measureFormula.IsSqlMode,
                    Title = measureFormula.Title
                }));
            }

            foreach (var publicMeasure in queryableFields.OfType<PublicMeasureRepositoryModel>())
            {
                // Public measures go in as the formula kind with formula properties, but also
                // carry ExpressionId as Id, which formula measures leave unset.
                flatDataConfig.Add(ConditionalService.GetFlatDataKeyWithPrefix(publicMeasure.FlatDataKey), new TypeProperties(TypePropertiesValue.formula, new MeasureFormulaDataConfigItemProperties
                {
                    DashboardItemFieldId = publicMeasure.Id,
                    Id = publicMeasure.ExpressionId,
                    Formula = publicMeasure.Formula,
                    IsSqlMode = publicMeasure.IsSqlMode,
                    Title = publicMeasure.Title,
                }));
            }

            return flatDataConfig;
        }

        /// <summary>
        /// Access needs all three checks to pass. A public dashboard in another user's personal
        /// directory is refused, and a locked directory refuses even the owner.
        /// </summary>
        private static bool IsAccessibleToUser(DashboardRepositoryModel dashboardRepositoryModel, DirectoryRepositoryModel directoryRepositoryModel, string userId, ITraceEventsLogger<TraceEventsLog> _traceLogger)
        {
            // The trace scope is disposed when the method returns, so it covers the whole check.
            using var _ = _traceLogger.DeriveTraceEventsLogScope($"{nameof(DashboardItemRepositoryService)}.{nameof(IsAccessibleToUser)}");

            var isPrivateAndNotBelongToUser = !dashboardRepositoryModel.IsPublic && dashboardRepositoryModel.OwnerId != userId;
            var isLocked = directoryRepositoryModel.Locked;
            var isPersonalAndNotBelongToUser = directoryRepositoryModel.DirectoryType == DirectoryType.Personal && directoryRepositoryModel.OwnerId != userId;

            return !isPrivateAndNotBelongToUser && !isLocked && !isPersonalAndNotBelongToUser;
        }

        private DashboardItem MapToDashboardItem(DashboardItemModelRepository s)
        {
            return new DashboardItem
            {
                Id = s.Id,
                Title = s.Title ?? _sharedLocalizer[$"GraphType.{s.GraphType.ToString()}"],
                GraphType = s.GraphType
            };
        }

        /// <summary>
        /// Pairs the built config with each key's measure type, so callers can carry both together.
        /// </summary>
        private sealed record FlatDataConfigPreparationResult(
            Dictionary<string, TypeProperties> FlatDataConfigs,
            IReadOnlyDictionary<string, MeasureType> MeasureTypesByFlatDataKey);
        
        /// <summary>
        /// Matches only when both sides are dimension properties with equal IsDrillField values.
        /// Any pair involving a measure returns false.
        /// </summary>
        internal static bool FlatDataConfigFunction(KeyValuePair<string, TypeProperties> flatDataConfig, object item)
        {
            if (flatDataConfig.Value.Properties is DimensionDataConfigItemProperties flatDataConfigValue &&
                item is DimensionDataConfigItemProperties flatDataConfigItem)
            {
                return flatDataConfigValue.IsDrillField == flatDataConfigItem.IsDrillField;
            }

            return false;
        }

        /// <summary>
        /// Dimension entries take only IsDrillField from the item, and their id, title and field id
        /// stay as they were. Formula entries have their whole properties replaced by the item's.
        /// Any other mix returns the source unchanged.
        /// </summary>
        internal static TypeProperties TransformFunction(TypeProperties source, AbstractFieldDataConfigItemProperties item)
        {
            if (source.Properties is DimensionDataConfigItemProperties sourceProperties &&
                item is DimensionDataConfigItemProperties itemProperties)
            {
                // Nested with-expressions produce new records, so the source entry passed in is
                // not changed.
                return source with
                {
                    Properties = sourceProperties with
                    {
                        IsDrillField = itemProperties.IsDrillField
                    }
                };
            }

            if (source.Properties is MeasureFormulaDataConfigItemProperties &&
                item is MeasureFormulaDataConfigItemProperties measureItemProperties)
            {
                return source with
                {
                    Properties = measureItemProperties
                };
            }

            return source;
        }
    } // class
} // namespace
