/*
 * Edge shape options; Arrow, with value 1, is the only one.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

public enum EdgeShape
{
    [Display(Name = "Стрелка")] Arrow = 0x1
}
