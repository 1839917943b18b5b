/*
 * Turns a dashboard item's repository models (its fields, sorts, view settings, top-N rules and
 * extra hints) into the config objects used for serialization. Each builder finds the field a
 * setting points to and switches on that field's runtime type. Measure formulas, public measures
 * and, for sorting only, dimensions each get their own properties shape; any other field type adds
 * nothing. Only the sort builder is asynchronous, because it loads the target fields through
 * _dashboardItemFieldService before it builds any keys.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Repositories.Enums;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Context;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.RepositoryService;

public sealed partial class DashboardItemRepositoryService
{
    #region Filters Properties
    /// <summary>
    /// Builds a map from flat data key to sort properties for target-related sorts. It returns null
    /// instead of an empty map, and it throws the service's exception when the target-field lookup
    /// fails.
    /// </summary>
    private async Task<Dictionary<string, SortProperties>?> GetFlatSortPropertiesAsync(List<IFieldRepositoryModel> fieldList, List<DashboardItemSortRepositoryModel> sortList, CancellationToken cToken = default)
    {
        var result = new Dictionary<string, SortProperties>();
        
        // Loads every referenced target field in one query. Only sorts with a non-null
        // TargetFieldId add an id to the ContainsIn filter.
        var targetFieldResult = await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
        {
            DashboardItemFieldId = new PropertyFilter<int>
            {
                ContainsIn = sortList.Select(x => x.TargetFieldId).Where(x => x != null).Select(x => x!.Value).ToArray()
            }
        }, cToken);
        
        // The null-forgiving operator assumes an Error status always comes with an Exception set.
        if (targetFieldResult.Status == StatusOperation.Error)
            throw targetFieldResult.Exception!;
            
        // ToDictionary throws ArgumentException if the query returns two rows with the same Id.
        var targetFieldListDic = targetFieldResult.Result?.ToDictionary(k => k.Id, v => v.FlatDataKey);
        
        // Duplicates on the triple (field, target, sort type) are dropped before filtering. Two
        // sorts that differ only in SortType still survive, and if they share a key the Add below
        // throws ArgumentException.
        foreach (var sort in sortList.DistinctBy(x => new
                 {
                     x.DashboardItemFieldId,
                     x.TargetFieldId,
                     x.SortType
                 }).Where(w => w.IsTargetRelated))
        {
            // If no field in fieldList has this id, the sort produces nothing.
            var field = fieldList.Find(f => f.Id == sort.DashboardItemFieldId);

            // Every sort without a target gets the literal key "common". For example, two
            // untargeted sorts on different fields both map to "common", so the second Add throws.
            string flatDataKey = sort.TargetFieldId != null ? targetFieldListDic![sort.TargetFieldId.Value].GetFlatDataKeyWithPrefix() : "common";

            if (field != null)
            {
                // Field types other than the three cases below are skipped without an error.
                switch (field)
                {
                    case MeasureFormulaRepositoryModel measureFormula:
                        // The measure formula's own formula text, SQL-mode flag and title are
                        // copied so the sort can be evaluated without the field.
                        result.Add(flatDataKey, new SortProperties(TypeDataConfigItemValue.DashboardItemField)
                        {
                            Properties = new SortMeasureFormulaProperties
                            {
                                DashboardItemFieldId = measureFormula.Id,
                                SortType = sort.SortType,
                                Type = TypePropertiesValue.MeasureFormula,
                                IsSqlMode = measureFormula.IsSqlMode,
                                Formula = measureFormula.Formula,
                                Title = measureFormula.Title,
                            }
                        });
                        break;
                    case PublicMeasureRepositoryModel publicMeasure:
                        // Uses the same measure-formula shape as above and also sets Id to the
                        // public measure's ExpressionId.
                        result.Add(flatDataKey, new SortProperties(TypeDataConfigItemValue.DashboardItemField)
                        {
                            Properties = new SortMeasureFormulaProperties
                            {
                                DashboardItemFieldId = publicMeasure.Id,
                                SortType = sort.SortType,
                                Type = TypePropertiesValue.MeasureFormula,
                                IsSqlMode = publicMeasure.IsSqlMode,
                                Formula = publicMeasure.Formula,
                                Title = publicMeasure.Title,
                                Id = publicMeasure.ExpressionId
                            }
                        });
                        break;
                    case DimensionRepositoryModel dimension:
                        // For dimensions, Id holds the underlying DataSetFieldId rather than the
                        // dashboard field id.
                        result.Add(flatDataKey, new SortProperties(TypeDataConfigItemValue.DashboardItemField)
                        {
                            Properties = new SortDimensionProperties
                            {
                                DashboardItemFieldId = dimension.Id,
                                SortType = sort.SortType,
                                Type = TypePropertiesValue.DimensionValue,
                                Id = dimension.DataSetFieldId,
                                Title = dimension.Title
                            }
                        });
                        break;
                }
            }
        }
        
        // An empty result becomes null, so callers can leave the sort config unset.
        return result.Count > 0 ? result : null;
    }
    #endregion

    #region View Settings Properties
    /// <summary>
    /// Gives pivot settings only and copies just the drill state and measures position. Null or any
    /// other settings type gives null.
    /// </summary>
    private PivotTableConfigs? GetPivotSettings(BaseViewSettingsRepositoryModel? settings)
    {
        if (settings is PivotViewSettingsRepositoryModel pivotView)
        {
            return new PivotTableConfigs
            {
                DrillState = pivotView.DataDrill,
                MeasuresPosition = pivotView.MeasuresPosition,
            };
        }

        return null;
    }

    /// <summary>
    /// Returns the same settings instance cast down, not a copy. Changes made to it affect the
    /// caller's model.
    /// </summary>
    private ContainerViewSettingsRepositoryModel? GetContainerSettings(BaseViewSettingsRepositoryModel? settings)
    {
        if (settings is ContainerViewSettingsRepositoryModel containerView)
        {
            return containerView;
        }

        return null;
    }

    /// <summary>
    /// Copies only the variable id from variable-control settings.
    /// </summary>
    private VariableControl? GetVariableControl(BaseViewSettingsRepositoryModel? settings)
    {
        if (settings is VariableControlViewSettingsRepositoryModel variableControlView)
        {
            return new VariableControl
            {
                Id = variableControlView.VariableId
            };
        }

        return null;
    }

    /// <summary>
    /// ToList gives a new list, so changes to the result don't touch the model's Uploads. Missing
    /// uploads give null.
    /// </summary>
    private List<string>? GetUploads(BaseViewSettingsRepositoryModel? settings)
    {
        if (settings is ImageViewSettingsRepositoryModel imageControl && imageControl.Uploads != null)
        {
            return imageControl.Uploads.ToList();
        }

        return null;
    }
    #endregion

    #region Top N Settings Properties
    /// <summary>
    /// Only the first top-N entry whose field is in this item is used. Any later entries are
    /// ignored.
    /// </summary>
    private DataTopProperties? GetTopN(List<IFieldRepositoryModel> fields, List<TopNRepositoryModel> topNList)
    {
        // Builds the id projection of fields once for each top-N entry checked. Both lists are
        // expected to be small.
        var currentTopN = topNList.FirstOrDefault(f => fields.Select(s => s.Id).Contains(f.DashboardItemFieldId));
        if (currentTopN == null) return null;
        
        // First cannot fail here, because the check above proved a field with this id exists.
        var field = fields.First(f => f.Id == currentTopN.DashboardItemFieldId);

        DataTopProperties? result = null;

        // Dimensions and any other field types fall through, so result stays null.
        switch (field)
        {
            case MeasureFormulaRepositoryModel measureFormula:
                result = new DataTopProperties(TypeDataConfigItemValue.TopN)
                {
                    Properties = new DataTopNMeasureFormula
                    {
                        DashboardItemFieldId = measureFormula.Id,
                        Type = TypePropertiesValue.MeasureFormula,
                        Count = currentTopN.Count,
                        Formula = measureFormula.Formula,
                        Title = measureFormula.Title,
                        MergeOther = currentTopN.MergeOther,
                        OtherAlias = currentTopN.OtherAlias,
                        SortType = currentTopN.SortType
                    }
                };
                break;
            case PublicMeasureRepositoryModel publicMeasure:
                // Особенный случай - добавлен в системе MEASURES по проекту
                if (publicMeasure is { IsSystem: true, ExpressionId: -1 })
                {
                    // In this case only the field id and the top-N options are set. Type, Id,
                    // Formula and Title keep their defaults.
                    return new DataTopProperties(TypeDataConfigItemValue.TopN)
                    {
                        Properties = new DataTopNMeasureFormula
                        {
                            DashboardItemFieldId = publicMeasure.Id,
                            Count = currentTopN.Count,
                            MergeOther = currentTopN.MergeOther,
                            OtherAlias = currentTopN.OtherAlias,
                            SortType = currentTopN.SortType,
                        }
                    };
                }
                
                // Otherwise the public measure is treated as a measure formula whose Id is its
                // ExpressionId.
                result = new DataTopProperties(TypeDataConfigItemValue.TopN)
                {
                    Properties = new DataTopNMeasureFormula
                    {
                        DashboardItemFieldId = publicMeasure.Id,
                        Type = TypePropertiesValue.MeasureFormula,
                        Count = currentTopN.Count,
                        Id = publicMeasure.ExpressionId,
                        Formula = publicMeasure.Formula,
                        Title = publicMeasure.Title,
                        MergeOther = currentTopN.MergeOther,
                        OtherAlias = currentTopN.OtherAlias,
                        SortType = currentTopN.SortType
                    }
                };
                break;
        }

        return result;
    }
    #endregion

    #region Extra Hints Properties
    /// <summary>
    /// Collects hints in ascending Order. Hints whose FieldId matches no field get null, match no
    /// case and are skipped, as are dimension fields.
    /// </summary>
    private TypedExtraHints GetExtraHints(List<IFieldRepositoryModel> fields, IReadOnlyList<ExtraHintRepositoryModel> extraHintList)
    {
        var result = new TypedExtraHints();

        // The sort by Order sets the order in which hints are added to ExtraHintsValue.
        foreach (var extraHint in extraHintList.OrderBy(o => o.Order))
        {
            var field = fields.FirstOrDefault(f => f.Id == extraHint.FieldId);

            switch (field)
            {
                case MeasureFormulaRepositoryModel measureFormula:
                    var measureFormulaConfig = new MeasureFormulaDataConfigItemProperties
                    {
                        DashboardItemFieldId = measureFormula.Id,
                        Title = measureFormula.Title,
                        IsSqlMode = measureFormula.IsSqlMode,
                        Formula = measureFormula.Formula,
                    };
                    AddExtraHint(extraHint, new TypeProperties(TypePropertiesValue.MeasureFormula, measureFormulaConfig));
                    break;
                case PublicMeasureRepositoryModel publicMeasure:
                    // The same shape as the measure-formula case above, plus the public measure's
                    // ExpressionId as Id.
                    var measureConfig = new MeasureFormulaDataConfigItemProperties
                    {
                        DashboardItemFieldId = publicMeasure.Id,
                        Title = publicMeasure.Title,
                        IsSqlMode = publicMeasure.IsSqlMode,
                        Formula = publicMeasure.Formula,
                        Id = publicMeasure.ExpressionId
                    };
                    AddExtraHint(extraHint, new TypeProperties(TypePropertiesValue.MeasureFormula, measureConfig));
                    break;
            }
        }

        // CurrentKeys is filled only after every hint has been added, so it reflects the prefixed
        // keys rather than the raw Key values.
        result.CurrentKeys = result.ExtraHintsValue.Select(s => s.Key).ToList();
        
        return result;
        
        // A local function that writes into the enclosing result. The key is the hint's Key with
        // its prefix added.
        void AddExtraHint(ExtraHintRepositoryModel extraHint, TypeProperties typeProperties) => 
            result.ExtraHintsValue.Add(extraHint.Key.GetFlatDataKeyWithPrefix(), typeProperties);
    }
    #endregion
}
