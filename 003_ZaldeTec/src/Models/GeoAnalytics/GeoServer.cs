/*
 * Entity describing a registered geo server, with a required name, type, owner id and owner name
 * and creation date, plus an optional description.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums.GeoServer;

namespace ZaldeTec.Models.GeoAnalytics;

public sealed class GeoServer : IEntity<int>
{
    [Key]
    public int Id { get; set; }

    [Required]
    public string Name { get; set; }

    public string? Description { get; set; }
    [Required]
    public GeoServerType Type { get; set; }

    [Required]
    public string OwnerId { get; set; }

    [Required]
    public string OwnerName { get; set; }

    [Required]
    public DateTime DateCreated { get; set; }

    /// <summary>
    /// ModifiedBy and DateModified are both nullable, so a record with no modification holds null
    /// in each of them.
    /// </summary>
    public string? ModifiedBy { get; set; }
    public DateTime? DateModified { get; set; }

}
