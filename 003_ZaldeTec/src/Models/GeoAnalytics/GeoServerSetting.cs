/*
 * Connection settings for a geo server, linked through GeoServerId to its GeoServer, holding the
 * required service URL and web service type plus optional authentication details.
 */
using ZaldeTec.Database.Entities.GeoAnalytics;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Models.Enums.GeoServer;

namespace ZaldeTec.Models.GeoAnalytics;

public sealed class GeoServerSetting : IGeoServerSetting, IEntity<int>
{
    [Key]
    public int Id { get; set; }

    [Required]
    public int GeoServerId { get; set; }

    public GeoAnalytics.GeoServer Server { get; set; }

    [Required]
    public string Url { get; set; }

    [Required]
    public WebServiceType WebServiceType { get; set; }

    /// <summary>
    /// Login and Password are nullable, but AuthType is a non-nullable enum, so it still holds a
    /// value when UseAuth is false.
    /// </summary>
    public bool UseAuth { get; set; }
    public GeoServerAuthType AuthType { get; set; }
    public string? Login { get; set; }
    public string? Password { get; set; }
}
