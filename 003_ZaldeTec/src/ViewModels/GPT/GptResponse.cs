namespace ZaldeTec.ViewModels.GPT;

/// <summary>
/// Ответ GPT-сервиса: текст и формула, предложенная вместе с ним.
/// </summary>
public class GptResponse
{
    /// <summary>
    /// Текст ответа.
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Формула из ответа.
    /// </summary>
    public string Formula { get; set; }
}
