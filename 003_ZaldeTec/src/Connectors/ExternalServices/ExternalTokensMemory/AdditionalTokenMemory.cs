/*
 * Holds a data source id, a dashboard item key and an optional data set id. It joins the two
 * string keys into one underscore-separated text; the id is left out of that text.
 */
namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

[Obsolete]
public struct AdditionalTokenMemory
{
    public AdditionalTokenMemory(
        int? dataSourceId,
        string dashboardItemKey,
        string dataSetId = null
    )
    {
        DataSourceId = dataSourceId;
        DashboardItemKey = dashboardItemKey;
        DataSetId = dataSetId;
    }

    public int? DataSourceId { get; set; } = null;
    public string DashboardItemKey { get; set; } = null;
    public string DataSetId { get; set; } = null;

    [Obsolete]
    public string AdditionalInfoToString()
    {
        const int deletingIndexesSize = 1;

        var dashboardItem = string.IsNullOrEmpty(DashboardItemKey)
            ? string.Empty
            : $"_{DashboardItemKey}";
        var dataset = string.IsNullOrEmpty(DataSetId)
            ? string.Empty
            : $"_{DataSetId}";

        var additionalInfo = $"{dashboardItem}{dataset}";

        // Each non-empty part gets a leading "_", so the first character is cut off. For example,
        // key "a" and data set "b" give "_a_b", then "a_b". If both parts are null or empty, the
        // result is an empty string.
        var result = !string.IsNullOrEmpty(additionalInfo)
            ? additionalInfo.Substring(deletingIndexesSize, additionalInfo.Length - deletingIndexesSize)
            : string.Empty;

        return result;
    }
}
