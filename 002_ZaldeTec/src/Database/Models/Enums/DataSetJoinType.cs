/*
 * Lists join kinds; each Description holds an uppercase keyword, such as LEFT or FULL.
 */
using System.ComponentModel;

namespace ZaldeTec.Database.Models.Enums;

public enum DataSetJoinType
{
    [Description("LEFT")] left = 0,
    [Description("RIGHT")] right = 1,
    [Description("INNER")] inner = 2,
    [Description("FULL")] full = 3,
}
