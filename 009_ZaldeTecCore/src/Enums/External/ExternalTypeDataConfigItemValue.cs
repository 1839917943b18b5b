/*
 * Data config item kind: filter, sort or top, filter being zero.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalTypeDataConfigItemValue
    {
        filter = 0,
        sort = 1,
        top = 2
    }
}
