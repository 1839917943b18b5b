namespace ZaldeTec.Core.Caching;

/// <summary>
/// Names of the cache regions (<see cref="ICacheProvider.GetCache"/>) that saving database changes
/// must invalidate; they match the names the caching services open.
/// </summary>
public static class CacheRegionNames
{
    public const string DB_CONTEXT = "DbContext";
    public const string HANDLED_EXPRESSION_LIST_CONFIGS = "HandledExpressionListConfigs";
    public const string HANDLED_FORMULA_CONFIGS = "HandledFormulaConfigs";
}
