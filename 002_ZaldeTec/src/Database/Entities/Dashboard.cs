/*
 * Entity for a dashboard inside one Application, with an owner, a type, a public flag and a sort
 * order. Its Items and FilterBookmarks lists start empty, so new instances can be appended to
 * without a null check.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Database.Entities;

public sealed class Dashboard : IResourceWithOwner<int>
{
    [Key]
    public int Id { get; set; }
    [Required]public string Name { get; set; }
    public string Description { get; set; }
    public byte[]? Icon { get; set; }
    public DashboardType Type { get; set; }
    public bool IsPublic { get; set; }
    public int ApplicationId { get; set; }
    public Application Application { get; set; }
    public string OwnerId { get; set; }
    public int SortOrder { get; set; }
    public int OriginalId { get; set; }
    public List<DashboardItem> Items { get; set; } = [];
    public List<FilterBookmark> FilterBookmarks { get; set; } = [];
    public ZaldeTecUser Owner { get; set; }
}
