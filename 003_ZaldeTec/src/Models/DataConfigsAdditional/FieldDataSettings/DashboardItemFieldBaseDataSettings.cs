/*
 * Holds only an id and a link to a dashboard item field, with no export logic.
 */
using ZaldeTec.Database.Entities.DataConfigs;

namespace ZaldeTec.Models.DataConfigsAdditional.FieldDataSettings;

public class DashboardItemFieldBaseDataSettings
{
    public int Id { get; set; }

    public int DashboardItemFieldId { get; set; }

    public DashboardItemField DashboardItemField { get; set; }
}
