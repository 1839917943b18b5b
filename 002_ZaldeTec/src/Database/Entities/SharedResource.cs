/*
 * A shared resource identified by a Guid and owned by a user, with switches for authentication, an
 * optional date limit and enabling. It points at an application and a directory, and optionally at
 * a dashboard or a dashboard item.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Interfaces;
#pragma warning disable CS8618 // Non-nullable property must contain a non-null value when exiting constructor.

namespace ZaldeTec.Database.Entities;

public sealed class SharedResource : IResourceWithOwner<Guid>
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsAuthNeeded { get; set; }
    public bool IsDateLimited { get; set; }
    public DateTime? DateLimit { get; set; }
    public bool IsEnabled { get; set; }
    public ResourceType ResourceType { get; set; }


    public string? OwnerId {get; set;}
    public ZaldeTecUser? Owner { get; set; }
    /// <summary>
    /// Both timestamps default to UTC now at construction, so a new share starts with them set to
    /// about the time it was built.
    /// </summary>
    public DateTime DateCreated { get; set; } = DateTime.UtcNow;
    public DateTime DateModified { get; set; } = DateTime.UtcNow;
    public string? ModifiedBy { get; set; }
    public string? Ticket { get; set; }

    public int ApplicationId { get; set; }
    public int DirectoryId { get; set; }
    public int? DashboardId { get; set; }
    public int? DashboardItemId { get; set; }
    public DashboardItem? DashboardItem { get; set; }
}
