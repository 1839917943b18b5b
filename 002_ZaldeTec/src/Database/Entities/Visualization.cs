/*
 * An owned visualization definition with code, an icon, a measure count, a series flag and a graph
 * type, plus the applications it is linked to.
 */
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Database.Entities;

public sealed class Visualization : IResourceWithOwner<int>
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string? OwnerId { get; set; }
    public DateTime DateCreated { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? DateModified { get; set; }
    public string? Code { get; set; }
    public int MeasuresCount { get; set; }
    public bool HasSeries { get; set; }
    /// <summary>
    /// No initializer, so the collection is null until it is assigned or loaded.
    /// </summary>
    public ICollection<Application> Applications { get; set; }
    public GraphType GraphType { get; set; }
    public ZaldeTecUser? Owner { get; set; }
}
