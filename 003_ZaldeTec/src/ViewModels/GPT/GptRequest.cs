namespace ZaldeTec.ViewModels.GPT;

/// <summary>
/// Сообщение пользователя для GPT-сервиса.
/// </summary>
public class GptRequest
{
    /// <summary>
    /// Текст сообщения.
    /// </summary>
    public string Message { get; set; }
}
