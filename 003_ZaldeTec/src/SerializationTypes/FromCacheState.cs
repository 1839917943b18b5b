namespace ZaldeTec.SerializationTypes;

/// <summary>
/// enum that determines from where an object should be retrieved - the cache or newly created
/// </summary>
public enum FromCacheState {
    /// <summary>
    /// Values start at 1, so a default of 0 matches none of them.
    /// </summary>
    Raw = 1,
    PrimaryCache = 2,
    Cache = 3,
}
