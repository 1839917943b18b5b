using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

/// <summary>
/// OpenColumns holds one level stack per open column, for example [["North","Shop 1"],["South"]].
/// </summary>
public sealed class DashboardItemPivotViewSettings
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }
    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }
    
    /// <summary>
    /// Массив открытых колонок (каждый элемент массива - это стэк элементов по уровням аналитики)
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<List<string>> OpenColumns { get; set; }
    
    /// <summary>
    /// Массив открытых строк (элементы по уровням аналитики)
    /// </summary>
    public List<string> OpenRows { get; set; }
    
    /// <summary>
    /// Максимальный уровень развертки для колонок
    /// </summary>
    public int MaxDrillLevelColumns { get; set; }
    
    /// <summary>
    /// Максимальный уровень развертки для строк
    /// </summary>
    public int MaxDrillLevelRows { get; set; }

    /// <summary>
    /// Показатели отображаются в строках
    /// </summary>
    public bool MeasuresInRows { get; set; }

    /// <summary>
    /// This starts at -1 rather than 0, so a value that was never assigned differs from index 0.
    /// </summary>
    public int Index { get; set; } = -1;
}
