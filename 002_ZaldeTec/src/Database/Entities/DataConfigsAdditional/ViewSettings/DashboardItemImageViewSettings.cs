/*
 * Image view settings that link base view settings to an uploaded file reference.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

public class DashboardItemImageViewSettings
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }

    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }

    /// <summary>
    /// Ссылка на файл загрузки
    /// </summary>
    [MinLength(1)] 
    public string Uploads { get; set; }
}
