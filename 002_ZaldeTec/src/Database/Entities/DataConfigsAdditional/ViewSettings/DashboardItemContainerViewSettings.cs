/*
 * Container view settings: selected tab index and sort order, linked to the item's base view
 * settings.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

public sealed class DashboardItemContainerViewSettings
{
    [Key]
    public int Id { get; set; }
    
    public int DashboardItemBaseViewSettingsId { get; set; }
    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }
    
    /// <summary>
    /// Range rejects negative values during data-annotation validation.
    /// </summary>
    [Range(0, int.MaxValue)]
    public int SelectedTabIndex { get; set; }
    
    [Range(0, int.MaxValue)]
    public int SortOrder { get; set; }
}
