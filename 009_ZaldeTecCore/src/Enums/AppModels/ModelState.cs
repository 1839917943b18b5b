using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Enums.AppModels;

/// <summary>
/// Перечисляет возможные состояния модели приложения.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModelState
{
    /// <summary>
    /// Состояние отсутствует. В этом состоянии модели не добавлены в приложение.
    /// </summary>
    None = 0,

    /// <summary>
    /// Состояние не готово. В этом состоянии модели добавлены в приложение, но еще не готовы.
    /// </summary>
    NotReady,

    /// <summary>
    /// Состояние готово. В этом состоянии модели добавлены в приложение и готовы к использованию.
    /// </summary>
    Ready
}
