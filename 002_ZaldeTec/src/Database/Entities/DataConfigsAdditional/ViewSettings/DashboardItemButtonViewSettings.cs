/*
 * Button view settings, holding nothing beyond an Id and a required link to base view settings.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;

public class DashboardItemButtonViewSettings
{
    [Key]
    public int Id { get; set; }

    public int DashboardItemBaseViewSettingsId { get; set; }
    public DashboardItemBaseViewSettings DashboardItemBaseViewSettings { get; set; }
}
