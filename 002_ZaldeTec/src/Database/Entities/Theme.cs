/*
 * Owned theme whose settings live in jsonb documents: FlatConfigs, the obsolete ConfigTyped and
 * Visualizations. It carries flags for default and system themes and audit dates.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Models.Interfaces;

namespace ZaldeTec.Database.Entities;

public sealed class Theme : IResourceWithOwner<int>
{
    [Key]
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? OwnerId { get; set; }

    [Column(TypeName = "jsonb")]
    public JsonDocument? FlatConfigs { get; set; }

    /// <summary>
    /// Any use outside this class gives an obsolete warning directing code to FlatConfigs.
    /// </summary>
    [Column(TypeName = "jsonb")]
    [Obsolete("Использовать FlatConfigs")]
    public JsonDocument? ConfigTyped { get; set; }

    public bool IsDefault { get; set; }

    public DateTime DateCreated { get; set; }

    public DateTime? DateModified { get; set; }

    public string? ModifiedBy { get; set; }

    public bool IsSystem { get; set; }

    [Column(TypeName = "jsonb")]
    public JsonDocument? Visualizations { get; set; }

    public ZaldeTecUser? Owner { get; set; }
}
