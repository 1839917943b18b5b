using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities;

/// <summary>
/// A saved set of filter values of a dashboard. IsAnalyticalNote marks bookmarks kept as analytical
/// notes (renamed from IsHidden).
/// </summary>
public class FilterBookmark
{
    [Key]
    public int Id { get; set; }

    public string? Name { get; set; }

    public int DashboardId { get; set; }
    public Dashboard Dashboard { get; set; }

    public int ApplicationId { get; set; }
    public Application Application { get; set; }

    public string? OwnerId { get; set; }

    public bool IsAnalyticalNote { get; set; }

    /// <summary>
    /// Shared bookmarks are seen by every user of the dashboard, personal ones by their owner only.
    /// </summary>
    public DirectoryType Type { get; set; }

    public DateTime DateCreated { get; set; }

    public bool IsDeleted { get; set; }


    public List<FilterBookmarkLink> Filters { get; set; } = [];
}
