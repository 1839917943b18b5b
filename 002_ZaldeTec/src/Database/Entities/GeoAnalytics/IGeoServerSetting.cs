

namespace ZaldeTec.Database.Entities.GeoAnalytics;

/// <summary>
/// Контракт, хранящий ссылку на сервер ГС
/// </summary>
/// <remarks>
/// Нужен для некоторых моделей, которым требуется указать сервер для связанного с ними ресурса гео аналитики
/// </remarks>
public interface IGeoServerSetting
{
    /// <summary>
    /// Ссылка на сервер ГС
    /// </summary>
    GeoServer Server { get; set; }
}
