/*
 * Custom value display config for one dashboard item: a change type and an expression that can be
 * linked to it.
 */
using ZaldeTec.Core.Enums.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional;

public sealed class CustomValuesConfig
{
    public int Id { get; set; }

    /// <summary>
    /// Связанный элемент дашборта
    /// </summary>
    public DashboardItem DashboardItem { get; set; }
    public int DashboardItemId { get; set; }

    public Expression Expression { get; set; }
    /// <summary>
    /// Nullable, so a config can exist without an expression.
    /// </summary>
    public int? ExpressionId { get; set; }

    /// <summary>
    /// Тип изменения отображение значения
    /// </summary>
    public CustomValuesConfigType Type { get; set; }
}
