/*
 * Union type: all rows (zero) or distinct rows, as in SQL.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalUnionType
    {
        all = 0,
        distinct = 1
    }
}
