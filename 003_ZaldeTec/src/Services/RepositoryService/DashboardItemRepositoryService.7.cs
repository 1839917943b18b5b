/*
 * Builds the typed serialization models for a dashboard item's configuration from its stored
 * repository models: exploration sort keys, custom value formulas, drill state, view-specific
 * settings, top-N, extra hints and data config grouped by field type. Most helpers take repository
 * models and return a newly built object, or null when the input does not apply.
 * NormalizePlainExplorationSorting instead replaces the sort list on the exploration passed to it.
 * Measures come in two shapes, MeasureFormulaRepositoryModel and PublicMeasureRepositoryModel, and
 * the public shape also carries its ExpressionId as Id. Flat data keys come from
 * ConditionalService.GetFlatDataKeyWithPrefix.
 */
using System.Text.Json;
using AutoMapper;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using ZaldeTec.Audit;
using ZaldeTec.Core;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Formulas;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using Exception = System.Exception;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.RepositoryService
{
    public sealed partial class DashboardItemRepositoryService
    {
        #region Dashboard Item

        /// <summary>Plain Exploration Sorting: keys that are not yet flat data keys are converted
        /// with <see cref="ConditionalService.GetFlatDataKeyWithPrefix"/>; empty keys are dropped.</summary>
        private static void NormalizePlainExplorationSorting(TypedExploration typedExploration)
        {
            // A null exploration, a null list or an empty list returns with nothing changed, so an
            // empty list stays empty rather than becoming null.
            if (typedExploration?.PlainExplorationSorting == null ||
                typedExploration.PlainExplorationSorting.Count == 0)
            {
                return;
            }

            // The kept keys go into a new list in their input order, and that list replaces the
            // original only after the loop. Duplicate keys are kept.
            var normalised = new List<string>();
            foreach (var key in typedExploration.PlainExplorationSorting)
            {
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // The prefix test is ordinal and case-sensitive. A key such as "Flat:x" does not
                // match and is passed to the converter like any other key.
                var flat = key.StartsWith("flat:", StringComparison.Ordinal)
                    ? key
                    : ConditionalService.GetFlatDataKeyWithPrefix(key);
                normalised.Add(flat);
            }

            typedExploration.PlainExplorationSorting = normalised;
        }

        /// <summary>
        /// Entries are keyed by the description of each config's Type. TryAdd keeps the first
        /// config for a description and ignores later ones that share it. ExpressionId is always
        /// copied, but Id is set only for expression references and is null otherwise.
        /// </summary>
        private Dictionary<string, CustomTypeProperties> GetCustomValueConfig(
            List<CustomValuesConfigsRepositoryModel> customValuesConfigsRepositoryModels)
        {
            var customConfigs = new Dictionary<string, CustomTypeProperties>();
            foreach (var config in customValuesConfigsRepositoryModels)
            {
                customConfigs.TryAdd(config.Type.GetDescription(),
                    new CustomTypeProperties(TypePropertiesValue.formula,
                        new CustomValueMeasureFormulaDataConfigItemProperties()
                        {
                            ExpressionId = config.ExpressionId,
                            IsSqlMode = config.IsSqlMode,
                            Title = config.Title,
                            Formula = config.FormulaText,
                            Id = config.IsExpressionReference ? config.ExpressionId : null
                        }));
            }

            return customConfigs;
        }

        private List<DrillStateProperties> GetAppliedDrill(List<DrillStateRepositoryModel> drillStates)
        {
            // The pattern matches only a non-null list with no items. An empty list yields null
            // rather than an empty list.
            if (drillStates is { Count: 0 })
            {
                return null;
            }

            // Each drill state becomes a field-type entry with dimension properties, kept in input
            // order. Id takes the data set field id, while DashboardItemFieldId keeps the item's
            // own field id.
            var appliedDrill = drillStates.Select(s => new DrillStateProperties()
            {
                Type = TypePropertiesValue.field,
                Properties = new DimensionDataConfigItemProperties()
                {
                    Id = s.DataSetFieldId,
                    Title = s.Title,
                    DashboardItemFieldId = s.DashboardItemFieldId
                }
            }).ToList();

            return appliedDrill;
        }
        #endregion

        #region Public


        private Task<OperationResult<List<FilterGroupServiceModel>>> GetDashboardFiltersAsync(
           int dashboardItemId, CancellationToken cToken = default)
        {
            // Hands the call straight to the filter service with the same id and token and adds no
            // handling of its own.
            return _dashboardItemFilterService.GetDashboardItemFilterAsync(dashboardItemId, cToken);
        }

        private PivotTableConfigs GetPivotSettings(BaseViewSettingsRepositoryModel settings)
        {
            // Only pivot settings produce a config. Any other settings type, or null, returns null
            // because a type pattern never matches null.
            if (settings is PivotViewSettingsRepositoryModel pivotSettings)
            {
                return new PivotTableConfigs()
                {
                    DrillState = pivotSettings.DataDrill,
                    MeasuresPosition = pivotSettings.MeasuresPosition
                };
            }
            return null;
        }

        private ContainerViewSettingsRepositoryModel GetContainerSettings(
            BaseViewSettingsRepositoryModel settings)
        {
            if (settings is ContainerViewSettingsRepositoryModel container)
            {
                // Returns the same settings instance cast to the container type; no new object is
                // built.
                return container;
            }

            return null;
        }

        private VariableControl GetVariableControl(BaseViewSettingsRepositoryModel settings)
        {
            if (settings is VariableControlViewSettingsRepositoryModel variableControl)
            {
                // VariableId is nullable, so comparing it with default tests for null. A stored id
                // of 0 still produces a control with Id 0.
                if (variableControl.VariableId != default)
                {
                    return new VariableControl() { Id =  variableControl.VariableId.Value  };
                }
            }

            return null;
        }

        private List<string> GetUploads(BaseViewSettingsRepositoryModel settings)
        {
            if (settings is ImageViewSettingsRepositoryModel imageViewConfig && imageViewConfig.Uploads != null)
            {
                // ToList copies the uploads into a new list, so changing the result does not alter
                // the settings' collection.
                return imageViewConfig.Uploads.ToList();
            }
            
            return null;
        }
        
        private DataTopProperties GetTopN(List<IFieldRepositoryModel> fields, List<TopNRepositoryModel> topNList)
        {
            // Takes the first top-N entry whose field id appears among the given fields, so the
            // order of topNList decides which entry wins when several match. The field id list is
            // rebuilt for each entry tested.
            var currentTopN = topNList
                .FirstOrDefault(f => fields.Select(s => s.Id).Contains(f.DashboardItemFieldId));

            if (currentTopN == null)
            {
                return null;
            }

            // This field is known to exist because the top-N was matched against the same ids.
            // With duplicate ids, the first such field is used.
            var currentField = fields.First(f => f.Id == currentTopN.DashboardItemFieldId);

            // If the matched field is neither measure shape, for example a dimension, the result
            // stays null even though a top-N entry matched.
            DataTopProperties result = null;
            if (currentField is MeasureFormulaRepositoryModel measureFormula)
            {
                result = new DataTopProperties(TypeDataConfigItemValue.top)
                {
                    Properties = new DataTopNMeasureFormula()
                    {
                        DashboardItemFieldId = measureFormula.Id,
                        Type = TypePropertiesValue.formula,
                        Count = currentTopN.Count,
                        Formula = measureFormula.Formula,
                        Title = measureFormula.Title,
                        MergeOther = currentTopN.MergeOther,
                        OtherAlias = currentTopN.OtherAlias,
                        SortType = currentTopN.SortType,
                        IsSqlMode = measureFormula.IsSqlMode
                    }
                };
            }
            else if (currentField is PublicMeasureRepositoryModel measure)
            {
                // A system measure with ExpressionId -1 gets only the field id, count, sort and
                // merge options. It has no Type, Formula, Title or Id.
                if (measure is { IsSystem: true, ExpressionId: -1 })
                {

                    result = new DataTopProperties(TypeDataConfigItemValue.top)
                    {
                        Properties = new DataTopNMeasureFormula()
                        {
                            DashboardItemFieldId = measure.Id,
                            Count = currentTopN.Count,
                            MergeOther = currentTopN.MergeOther,
                            OtherAlias = currentTopN.OtherAlias,
                            SortType = currentTopN.SortType,
                            IsSqlMode = measure.IsSqlMode
                        }
                    };
                }
                else
                {

                    // Any other public measure is written as a formula and also carries its
                    // ExpressionId as Id, unlike the MeasureFormula branch above, which sets no
                    // Id.
                    result = new DataTopProperties(TypeDataConfigItemValue.top)
                    {
                        Properties = new DataTopNMeasureFormula()
                        {
                            DashboardItemFieldId = measure.Id,
                            Type = TypePropertiesValue.formula,
                            Count = currentTopN.Count,
                            Id = measure.ExpressionId,
                            Formula = measure.Formula,
                            Title = measure.Title,
                            MergeOther = currentTopN.MergeOther,
                            OtherAlias = currentTopN.OtherAlias,
                            SortType = currentTopN.SortType,
                            IsSqlMode = measure.IsSqlMode
                        }
                    };
                }


            }
            return result;
        }

        private TypedExtraHints GetExtraHints(List<IFieldRepositoryModel> fields,
           IReadOnlyList<ExtraHintRepositoryModel> extraHintList)
        {
            var result = new TypedExtraHints();
            // Hints are processed in ascending Order. A hint whose field is not found, or is not
            // one of the two measure shapes, matches no case and is skipped.
            foreach (var extraHint in extraHintList.OrderBy(o => o.Order))
            {

                var currentField = fields.FirstOrDefault(f => f.Id == extraHint.FieldId);
                switch (currentField)
                {
                    case MeasureFormulaRepositoryModel measureFormula:
                        {
                            var measureFormulaExtraHint = new MeasureFormulaDataConfigItemProperties()
                            {
                                DashboardItemFieldId = measureFormula.Id,
                                Title = measureFormula.Title,
                                IsSqlMode = measureFormula.IsSqlMode,
                                Formula = measureFormula.Formula
                            };
                            AddExtraHint(extraHint,
                                new TypeProperties(TypePropertiesValue.formula, measureFormulaExtraHint));
                            break;
                        }
                    case PublicMeasureRepositoryModel measure:
                        {
                            var measureExtraHint = new MeasureFormulaDataConfigItemProperties()
                            {
                                DashboardItemFieldId = measure.Id,
                                Title = measure.Title,
                                IsSqlMode = measure.IsSqlMode,
                                Formula = measure.Formula,
                                Id = measure.ExpressionId
                            };
                            AddExtraHint(extraHint,
                                new TypeProperties(TypePropertiesValue.formula, measureExtraHint));
                            break;
                        }
                }
            }

            // CurrentKeys is filled only after the loop, so it lists the flat keys of every hint
            // added to ExtraHintsValue.
            result.CurrentKeys = result.ExtraHintsValue.Select(s => s.Key).ToList();
            return result;

            // Local function that captures result. Each hint key is converted to its flat form
            // before being stored.
            void AddExtraHint(ExtraHintRepositoryModel extraHint, TypeProperties typeProperties)
            {
                result.ExtraHintsValue.Add(ConditionalService.GetFlatDataKeyWithPrefix(extraHint.Key), typeProperties);
            }

        }

        /// <summary>
        /// Groups this item's dimensions and measures by the lowercase description of their
        /// DimensionType or MeasureType. For example, two measures with the same MeasureType and
        /// Orders 2 and 1 end up in one group, with the Order 1 measure first.
        /// </summary>
        private Dictionary<string, TypedDataConfig> GetTypedDataConfig(
             IEnumerable<IFieldRepositoryModel> fields, int dashboardItemId, List<int> drillStatesIds)
        {
            var dataConfigDictionary = new Dictionary<string, TypedDataConfig>();
            // Only fields of this dashboard item are used. OrderBy is stable, so items within each
            // group follow the fields' Order, and fields sharing an Order keep their input order.
            foreach (var field in fields.Where(f => f.DashboardItemId == dashboardItemId)
                .OrderBy(o => o.Order).ToList())
            {
                string dataConfigType;
                GraphDataConfigSchemaType graphDataConfigSchemaType;
                TypedDataConfigItem typedDataConfigItem;
                

                switch (field)
                {
                    case DimensionRepositoryModel dimension:
                        // A dimension whose Id is in drillStatesIds is left out of the data config
                        // entirely.
                        if (drillStatesIds.Contains(dimension.Id))
                        {
                            continue;
                        }

                        // The dimension type's description, lowercased, is the dictionary key, so
                        // types whose descriptions differ only by case share one group.
                        dataConfigType = dimension.DimensionType.GetDescription().ToLower();
                        graphDataConfigSchemaType = GraphDataConfigSchemaType.dimensions;
                        
                        typedDataConfigItem = new TypedDataConfigItem(TypePropertiesValue.field,
                            new DimensionDataConfigItemProperties
                            {
                                DashboardItemFieldId = dimension.Id,
                                Id = dimension.DataSetFieldId,
                                Title = dimension.Title
                            });
                        break;
                    case MeasureFormulaRepositoryModel measureFormula:

                        // Measure formulas use the same lowercased-description keying as
                        // dimensions, but their group is labelled as measures.
                        dataConfigType = measureFormula.MeasureType.GetDescription().ToLower();
                        graphDataConfigSchemaType = GraphDataConfigSchemaType.measures;
                        typedDataConfigItem = new TypedDataConfigItem(TypePropertiesValue.formula,
                            new MeasureFormulaDataConfigItemProperties()
                            {
                                DashboardItemFieldId = measureFormula.Id,
                                Formula = measureFormula.Formula,
                                IsSqlMode = measureFormula.IsSqlMode,
                                Title = measureFormula.Title
                            });
                        break;
                    case PublicMeasureRepositoryModel measure:

                        // Public measures build the same properties as measure formulas, plus Id
                        // taken from ExpressionId.
                        dataConfigType = measure.MeasureType.GetDescription().ToLower();
                        graphDataConfigSchemaType = GraphDataConfigSchemaType.measures;
                        typedDataConfigItem = new TypedDataConfigItem(TypePropertiesValue.formula,
                            new MeasureFormulaDataConfigItemProperties()
                            {
                                DashboardItemFieldId = measure.Id,
                                Id = measure.ExpressionId,
                                Formula = measure.Formula,
                                IsSqlMode = measure.IsSqlMode,
                                Title = measure.Title
                            });
                        break;
                    default:
                        // Field kinds other than the three handled above are skipped and never
                        // create a group.
                        continue;
                }


                // The first item with a given key creates its group using that item's schema type,
                // and later items only append. If a dimension type and a measure type had the same
                // description, the group would keep the schema type of whichever came first.
                if (!dataConfigDictionary.TryGetValue(dataConfigType,
                        out var currentTypedDataConfig))
                {
                    currentTypedDataConfig = new TypedDataConfig(graphDataConfigSchemaType,
                        new List<TypedDataConfigItem>());
                    dataConfigDictionary[dataConfigType] = currentTypedDataConfig;
                }
                // Data is never null here, because the list was created in this iteration or an
                // earlier one for the same key.
                currentTypedDataConfig.Data!.Add(typedDataConfigItem);

            }
            return dataConfigDictionary;
        }
        #endregion

    }
}
