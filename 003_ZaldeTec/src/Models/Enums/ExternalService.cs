namespace ZaldeTec.Models.Enums;

/// <summary>
/// Внешние сущности, которые работают с ресурсами DataSource
/// </summary>
public enum ExternalService
{
    /// <summary>
    /// Географический сервер
    /// </summary>
    GeoServer = 1,

    /// <summary>
    /// Источник данных, например, клика или ms sql
    /// </summary>
    DataSource = 2
}
