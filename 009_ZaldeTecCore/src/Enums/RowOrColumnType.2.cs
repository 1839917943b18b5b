/*
 * Lowercase members with implicit values: common 0, columns 1, rows 2.
 */
namespace ZaldeTec.Core.Enums
{
    public enum RowOrColumnType
    {
        common,

        columns,
        
        rows
    }
}
