/*
 * Point marker shapes, numbered 1 to 4, each with a Russian display name.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Models.DashboardItem.Geo.Enums;

public enum PointFormType
{
    [Display(Name = "Треугольник")] Triangle = 0x1,
    [Display(Name = "Квадрат")] Square = 0x2,
    [Display(Name = "Звезда")] Star = 0x3,
    [Display(Name = "Круг")] Circle = 0x4
}
