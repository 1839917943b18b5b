namespace ZaldeTec.Services
{
    /// <summary>
    /// Transformation step types as EtlService matches them: a step's TransformType, upper-cased,
    /// is compared with these member names (nameof), so only the names matter, not the values.
    /// </summary>
    public enum EtlTransformType
    {
        DELETE,
        RENAME,
        DUPLICATE,
        CHANGE_TYPE,
        SORT,
        FILTER,
        ROWS,
        HEADER,
        REPLACE,
        LETTER_CASE,
        EXTRACTION,
        ADD_CALCULATED_COLUMN,
        JOIN,
        UNION,
        SPLIT,
        UNSPLIT,
        UNIQUE,
        UNPIVOT,
        FILL,
        GROUP_BY,
        TRANSPOSE,
        DELETE_OTHER
    }
}
