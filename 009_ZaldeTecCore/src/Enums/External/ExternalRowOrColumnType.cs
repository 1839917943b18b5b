/*
 * Whether a setting targets columns, rows or both; common is zero.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalRowOrColumnType
    {
        common = 0,
        columns = 1,
        rows = 2,
    }
}
