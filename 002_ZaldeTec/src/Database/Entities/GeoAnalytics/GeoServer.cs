/*
 * Registered geo server with name, optional description, type, owner and creation and modification
 * data.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.Database.Entities.GeoAnalytics;

public sealed class GeoServer : IEntity<int>
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Name, OwnerId, OwnerName and DateCreated are C# required members, so object initializers
    /// must set them.
    /// </summary>
    [Required]
    public required string Name { get; set; }

    public string? Description { get; set; }

    [Required] public GeoServerType Type { get; set; }

    [Required]
    public required string OwnerId { get; set; }

    [Required]
    public required string OwnerName { get; set; }
    
    [Required]
    public required DateTime DateCreated{ get; set; }
    
    /// <summary>
    /// Neither ModifiedBy nor DateModified is required; DateModified is nullable.
    /// </summary>
    public string ModifiedBy { get; set; }

    public DateTime? DateModified { get; set; }
}
