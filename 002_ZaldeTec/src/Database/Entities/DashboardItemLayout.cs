using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// Position and size of a dashboard item. Obsolete: replaced by DashboardItemBaseViewSettings,
/// where Migrate_Layouts_to_DashboardItemBaseViewSettings copied these values.
/// </summary>
public class DashboardItemLayout
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemId { get; set; }
    public DashboardItem DashboardItem { get; set; }

    public int X { get; set; }
    public int Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int ZIndex { get; set; }
}
