/*
 * Response describing a shared resource: its owner, directory and application, an optional
 * dashboard or dashboard item, its graph type, and access settings such as authentication, an
 * optional date limit and an enabled flag.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.SharedResource;

public class SharedResourceResponseViewModel
{
    public Guid Id { get; set; }

    public string OwnerId { get; set; }
    
    public string OwnerName { get; set; }
    
    public int DirectoryId { get; set; }
    
    public string DirectoryName { get; set; }
    
    public int ApplicationId { get; set; }
    
    public string ApplicationName { get; set; }
    
    public int? DashboardId { get; set; }
    
    public string DashboardName { get; set; }
    
    public int? DashboardItemId { get; set; }
    
    public string DashboardItemName { get; set; }
    
    public GraphType GraphType { get; set; }
    
    public bool IsAuthNeeded { get; set; }
    
    public bool IsDateLimited { get; set; }
    
    /// <summary>
    /// Nullable and paired with IsDateLimited; the flag and the date are set independently.
    /// </summary>
    public DateTime? DateLimit { get; set; }
    
    public bool IsEnabled { get; set; }
    
    public string Ticket { get; set; }
    
    public string Name { get; set; }
}
