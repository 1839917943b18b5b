/*
 * Returns nested lists of DataConfigItem filters for an application id and an input string.
 */
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services.Interfaces;

public interface IUrlFilterService
{
    Task<List<List<DataConfigItem>>> GetAppliedFilters(int appId, string input);
}
