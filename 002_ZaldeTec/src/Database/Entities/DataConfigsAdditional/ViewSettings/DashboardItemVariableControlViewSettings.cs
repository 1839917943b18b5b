using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

/// <summary>
/// Представление управляющих элементов. 
/// Используется в том случае, если в свойство Explorations передано значение variable_control.
/// </summary>
public class DashboardItemVariableControlViewSettings
{
    [Key]
    public int Id { get; set; }
    
    public int DashboardItemBaseViewSettingsId { get; set; }
    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }
    
    public int? ExpressionId { get; set; }
    
    /// <summary>
    /// With SetNull, deleting the expression clears the nullable ExpressionId here instead of
    /// deleting these settings.
    /// </summary>
    [DeleteBehavior(DeleteBehavior.SetNull)]
    public Expression? Expression { get; set; }
}
