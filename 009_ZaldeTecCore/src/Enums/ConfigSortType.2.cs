/*
 * Sort direction: Asc is 0 and the default, Desc is 1.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ConfigSortType
    {
        Asc,
        Desc
    }
}
