using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Models.Enums.GeoServer;

namespace ZaldeTec.Database.Entities.GeoAnalytics;

/// <summary>
/// This holds one server's web service URL, service type and optional login settings. Server is
/// required, so it must be assigned on creation.
/// </summary>
public sealed class GeoServerSetting : IGeoServerSetting, IEntity<int>
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Внешний ключ
    /// </summary>
    [Required]
    public int GeoServerId { get; set; }

	/// <summary>
	/// Связь один к одному
	/// </summary>
	public required GeoServer Server { get; set; }

    /// <summary>
    /// Ссылка на картографическую веб-службу
    /// </summary>
    [Required] public required string Url { get; set; }

    /// <summary>
    /// Тип картографической веб-службы
    /// </summary>
    [Required] public WebServiceType WebServiceType { get; set; }

    /// <summary>
    /// Использовать аутентификацию
    /// </summary>
    public bool UseAuth { get; set; }

    /// <summary>
    /// Тип аутентификации
    /// </summary>
    public GeoServerAuthType AuthType { get; set; }

    /// <summary>
    /// Логин для базовой авторизации
    /// </summary>
    public string? Login { get; set; }

    /// <summary>
    /// Пароль для базовой авторизации
    /// </summary>
    public string? Password { get; set; }
}
