using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.GPT;
using System.Text.Json;

namespace ZaldeTec.Services.GPT;

/// <summary>
/// Базовый класс для сервисов GPT
/// </summary>
public abstract class BaseGptService : IGptService
{
    /// <summary>
    /// Instruction asking the model for a JSON object with "message" and "formula" keys.
    /// GetGptResponse(JsonDocument) reads exactly these names, so change both together.
    /// </summary>
    private protected const string RESPONSE_FORMAT = @"
Сформируй ответ в json формате:
{ ""message"": ""messageValue"", ""formula"": ""formulaValue"" },
где messageValue - полный текст ответа без формулы, а formulaValue - формула из ответа.
Ответ должен быть **строго в формате JSON**
**Важно:** Экранируй все двойные кавычки как `\""`. Проверь, чтобы JSON был валидным. Если формула или текст содержат специальные символы, замени их на ASCII-эквиваленты.";

    public abstract string GptType { get; }
    public abstract Task<IOperationResult<GptResponse>> SendMessageAsync(GptRequest input, CancellationToken cToken = default);

    /// <summary>
    /// Получить значение настройки
    /// </summary>
    /// <param name="chatGptSettings">Метаданные настройки Gpt</param>
    /// <param name="settingName">Имя настройки</param>
    /// <param name="defaultValue">Значение по умолчанию</param>
    /// <returns>Значение настройки</returns>
    /// <exception cref="Exception">Если настройка отсутствует или значение пустое</exception>
    protected string GetSettingsValue(SettingMetadata chatGptSettings, string settingName, string defaultValue = null)
        => chatGptSettings is not null && !string.IsNullOrEmpty(chatGptSettings.Value)
            ? chatGptSettings.Value
            : defaultValue ?? throw new Exception($"There is no {settingName} setting for {GptType} GPT");


    /// <summary>
    /// Получить ответ от GPT
    /// </summary>
    /// <param name="message">Сообщение</param>
    /// <param name="formula">Формула</param>
    /// <returns>Ответ от GPT</returns>
    protected OperationResult<GptResponse> GetGptResponse(string message, string formula) 
        => OperationResult.Success(new GptResponse { Message = message, Formula = formula });

    /// <summary>
    /// Получить ответ от GPT из Json докуемнта
    /// </summary>
    /// <param name="json">Json объект</param>
    /// <returns>Ответ от GPT</returns>
    protected OperationResult<GptResponse> GetGptResponse(JsonDocument json)
    {
        // A key missing from the reply leaves its value null, and the result is still reported as
        // a success.
        string message = null;
        string formula = null;
        // TryGetProperty matches names case-sensitively and requires the root to be a JSON object;
        // any other root kind throws.
        if (json.RootElement.TryGetProperty("message", out JsonElement messageElement))
        {
            // GetString returns null for a JSON null and throws for a number, object, array or
            // boolean.
            message = messageElement.GetString();
        }

        if (json.RootElement.TryGetProperty("formula", out JsonElement fromulaElement))
        {
            formula = fromulaElement.GetString();
        }

        return OperationResult.Success(new GptResponse { Message = message, Formula = formula });
    }
}
