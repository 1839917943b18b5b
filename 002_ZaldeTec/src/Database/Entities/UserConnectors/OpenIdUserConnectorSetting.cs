/*
 * Settings for an OpenID user connector, linked by ConnectorId, with client id and secret,
 * provider URL, redirect host, redirect delay, display title and icon, and an optional jsonb map
 * of entry attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Database.Entities.UserConnectors;

/// <summary>
/// The unique index means no two OpenID settings rows can share a Key value.
/// </summary>
[Index(nameof(Key), IsUnique = true)]
public sealed class OpenIdUserConnectorSetting : IUserConnectorSetting
{
    [Key]
    public int Id { get; set; }
    public int ConnectorId { get; set; }
    public UserConnector Connector { get; set; }
    public bool UseForceRedirect { get; set; }
    public string? IconPath { get; set; }
    public string? Title { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string Key { get; set; }
    public string Url { get; set; }
    /// <summary>
    /// Количество миллисекунд до редиректа на страницу авторизации провайдера
    /// </summary>
    public int RedirectDelay { get; set; }

    public string RedirectUriHost { get; set; }

    [Column(TypeName = "jsonb")]
    public Dictionary<string, string>? EntryAttributes { get; set; }
}
