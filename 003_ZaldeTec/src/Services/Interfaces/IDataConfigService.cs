/*
 * Declares checks and preparation steps on dashboard item data configurations: formula validation,
 * removal of filters that don't apply within an application, preparation of additional filters and
 * conditional format, flattening of config dictionaries and a field existence check.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.Interfaces;

public interface IDataConfigService
{
    IOperationResult<IEnumerable<string>> ValidateFormulas(DashboardItemBaseViewModelOld dashboardItem);
    Task<bool> RemoveInapplicableFiltersAsync(
        List<DataFilterGroup> filtersToCheck, 
        Dictionary<string, DataConfig> dataConfigs, 
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        bool savePreviousDataFilters = false);
    Task<bool> RemoveAllInapplicableFiltersAsync(
        Dictionary<string, DataConfig> dataConfigs, 
        DataConfigAdditional dataConfigAdditional,
        int applicationId);


    void PrepareDataConfigAdditionalFilters(DataConfigAdditional dataConfigAdditional);
    void PrepareConditionalFormat(DataConfigAdditional dataConfigAdditional, IReadOnlyDictionary<string, DataConfigItem> flatDataConfigs);
    
    /// <summary>
    /// Generic over the value type, so it can flatten DataConfig or DataConfigItem maps; a
    /// Dictionary of DataConfigItem it returns can be passed to PrepareConditionalFormat as the
    /// flat configs.
    /// </summary>
    Dictionary<string, T> PrepareFlatDataConfigs<T>(IDictionary<string, T> configs);
        
    void CheckDataConfigFieldsExistence(
        Dictionary<string, DataConfig> dataConfigs, 
        DataConfigAdditional dataConfigAdditional);
}
