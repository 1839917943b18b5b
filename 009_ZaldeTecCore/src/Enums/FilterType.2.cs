/*
 * Lowercase filter operator names. The keywords in and notnull are escaped with @, which is not
 * part of the member names.
 */
namespace ZaldeTec.Core.Enums
{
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
        notnullstrict
    }
}
