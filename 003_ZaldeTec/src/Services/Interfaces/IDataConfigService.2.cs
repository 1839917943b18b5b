/*
 * Declares preparation and validation of dashboard item data configs. This covers validating
 * formulas; preparing flat configs, formulas, filters and conditional formats inside a
 * DataConfigAdditional; removing filters that no longer apply; and checking that referenced fields
 * exist and are connected. Most prepare methods return void and change the dictionaries and
 * DataConfigAdditional passed in as arguments.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;
using static ZaldeTec.ViewModels.Dashboard.Item.DashboardItemInputViewModelOld;

namespace ZaldeTec.Services.Interfaces;

public interface IDataConfigService
{
    IOperationResult<IEnumerable<string>> ValidateFormulas(DashboardItemBaseViewModelOld dashboardItem);
    /// <summary>
    /// Takes the graph type along with the configs and the application id.
    /// </summary>
    void PrepareDataConfigAdditional(Dictionary<string, DataConfig> dataConfigs,
                                                                  DataConfigAdditional dataConfigAdditional,
                                                                  int applicationId,
                                                                  Models.Enums.GraphType graphType);

    /// <summary>
    /// throwException defaults to true here and in the formula-preparing methods below. saveMode,
    /// where present, defaults to false.
    /// </summary>
    void PrepareDataFlatDataConfig(Dictionary<string, DataConfigItem> flatDataConfigs, DataConfigAdditional dataConfigAdditional, int applicationId, bool throwException = true);

    void PrepareFormulasInDataConfig(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, int applicationId, bool throwException = true, bool saveMode = false);

    void PrepareFormulasInDataConfigAdditional(DataConfigAdditional dataConfigAdditional, int applicationId, bool throwException = true, bool saveMode = false);

    /// <summary>
    /// Returns a bool, and savePreviousDataFilters defaults to false. RemoveAllInapplicableFilters
    /// below takes no explicit filter list.
    /// </summary>
    public bool RemoveInapplicableFilters(List<DataFilterGroup> filtersToCheck, Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional,
        int applicationId, bool savePreviousDataFilters = false);

    public bool RemoveAllInapplicableFilters(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, int applicationId);
    void PrepareDataConfigAdditionalFilters(DataConfigAdditional dataConfigAdditional);
    /// <summary>
    /// Receives the flat configs as a read-only dictionary.
    /// </summary>
    void PrepareConditionalFormat(DataConfigAdditional dataConfigAdditional, IReadOnlyDictionary<string, DataConfigItem> flatDataConfigs);

    /// <summary>
    /// Generic over the value type, so dictionaries of DataConfig or DataConfigItem can both be
    /// passed. It returns a Dictionary from an IDictionary input.
    /// </summary>
    Dictionary<string, T> PrepareFlatDataConfigs<T>(IDictionary<string, T> configs);

    void PrepareFormulaDataConfigItem(DataConfigItem item, DataConfigAdditional dataConfigAdditional, int applicationId, bool throwException = true, bool saveMode = false);

    /// <summary>
    /// includeFilters defaults to true. CheckFieldsConnectivity below takes raw field ids instead
    /// of configs.
    /// </summary>
    bool CheckDataConfigFieldsConnectivity(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional, int applicationId, bool includeFilters = true);
    bool CheckFieldsConnectivity(List<int> fieldIds);
    /// <summary>
    /// Works from the old input view model and an application id, and returns field DTOs.
    /// </summary>
    IEnumerable<Core.DTOs.DataSetFields.DataSetFieldDTO> GetAllFieldsFromFormulas(DashboardItemInputViewModelOld item, int applicationId);

    /// <summary>
    /// Returns void, unlike the bool-returning connectivity checks above.
    /// </summary>
    void CheckDataConfigFieldsExistence(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional);
}
