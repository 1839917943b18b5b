/*
 * Base layout of a dashboard item: X and Y position, width, height, z-order and an optional JSON
 * explorations document; the button, container, geo, image and other view settings each refer to
 * it through DashboardItemBaseViewSettingsId.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

public class DashboardItemBaseViewSettings
{
    [Key]
    public int Id { get; set; }
    
    public int DashboardItemId { get; set; }
    public DashboardItem DashboardItem { get; set; }
    
    /// <summary>
    /// Покажение в десятичной доле
    /// </summary>
    public int X { get; set; }
    
    /// <summary>
    /// Покажение в десятичной доле
    /// </summary>
    public int Y { get; set; }
    
    public int Width { get; set; }
    
    public int Height { get; set; }
    
    public int ZIndex { get; set; }
    
    public JsonDocument? Explorations { get; set; }
}
