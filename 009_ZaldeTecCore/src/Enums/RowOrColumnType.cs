/*
 * Marks an item as common (0), columns (1) or rows (2).
 */
namespace ZaldeTec.Core.Enums;

public enum RowOrColumnType 
{
    common = 0,
    columns = 1,
    rows = 2
}
