namespace ZaldeTec.SerializationTypes.Constants;

/// <summary>
/// Keys of a dashboard item's data configs (the dictionary keys of DataConfigs), as the pivot
/// table ("columns", "rows") and the other graph types ("categories") name them.
/// </summary>
public static class DataConfigConstants
{
    public const string COLUMNS = "columns";
    public const string ROWS = "rows";
    public const string CATEGORIES = "categories";
}
