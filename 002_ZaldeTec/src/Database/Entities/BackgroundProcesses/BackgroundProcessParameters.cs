/*
 * Holds one optional parameter object per kind, and BackgroundProcess stores it as a jsonb column.
 * A member that is null is left out of the written JSON, so a stored document contains only the
 * kinds that were set.
 */
using System.Text.Json.Serialization;
namespace ZaldeTec.Database.Entities.BackgroundProcesses;

public class BackgroundProcessParameters
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationParameter? Application { get; set;}
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DashboardParameter? Dashboard { get; set;}
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DashboardItemParameter? DashboardItem { get; set; }
    
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ApplicationsParameter? Applications { get; set; }
}
