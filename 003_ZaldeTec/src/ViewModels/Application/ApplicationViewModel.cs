using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Модель для InsertApplicationAsync.
/// </summary>
public sealed class ApplicationViewModel {
    /// <summary>
    /// Уникальный идентификатор родительской папки в которой будет создано приложение.
    /// </summary>
    public int DirectoryId { get; set; }

    /// <summary>
    /// Название создаваемого приложения.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Описание создаваемого приложения.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Id пользователя отправляющего запрос.
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Иконка приложения.
    /// </summary>
    public string Icon { get; set; }

    /// <summary>
    /// JsonIgnore keeps the decoded icon bytes out of JSON bodies, so a client cannot set them
    /// directly and they are only ever filled in code.
    /// </summary>
    [JsonIgnore]
    public byte[] IconFileArray { get; set; }
}
