namespace ZaldeTec.Core.Enums;

/// <summary>
/// The @ only escapes C# keywords; values run from like at 0 to notnullstrict at 19.
/// </summary>
public enum FilterType
{
    like,
    notlike,
    starts,
    notstarts,
    ends,
    notends,
    @in,
    notin,
    isnull,
    @notnull,
    eq,
    gt,
    gteq,
    lt,
    lteq,
    neq,
    between,
    isowner,
    hasprivileges,
    notnullstrict,
    /// <summary>
    /// Filter widget kinds that QueryDataService reads from the filter options input: a single
    /// choice from a list, several choices, a date tree, the field's minimum and maximum only, and a
    /// date period.
    /// </summary>
    SelectList,
    MultiSelect,
    DateTree,
    Boundaries,
    Period,
    /// <summary>
    /// Restriction filters whose values were picked from a data set or a folder and are stored as
    /// ids (for omit filters, data set field ids); the restriction list turns them into readable
    /// values.
    /// </summary>
    Dataset,
    Folder
}
