/*
 * Base class for GPT-backed services. A derived class supplies its GptType and the actual
 * SendMessageAsync call, and uses the protected helpers to read settings and to wrap a model reply
 * as a successful GptResponse. The RESPONSE_FORMAT prompt fragment asks the model to answer as a
 * JSON object with "message" and "formula" keys, which are the same two properties
 * GetGptResponse(JsonDocument) reads back.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.ChatGPT;
using System.Text.Json;

namespace ZaldeTec.Services.GPT
{
    public abstract class BaseGptService : IGptService
    {
        /// <summary>
        /// Prompt text, in Russian, that asks for strictly valid JSON with escaped double quotes,
        /// so the reply can be parsed as a JsonDocument.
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
        /// Returns the setting's Value when it is non-empty. Otherwise it falls back to
        /// defaultValue and throws only when that is null as well. settingName is used only in the
        /// error text.
        /// </summary>
        protected string GetSettingsValue(SettingMetadata chatGptSettings, string settingName, string? defaultValue = null)
        {
            if (chatGptSettings != null && !string.IsNullOrEmpty(chatGptSettings.Value))
            {
                return chatGptSettings.Value;
            }
            else
            {
                return defaultValue ?? throw new Exception($"There is no {settingName} setting for {GptType} GPT");
            }
        }


        protected OperationResult<GptResponse> GetGptResponse(string message, string? formula)
        {
            return OperationResult.Success(new GptResponse()
            {
                Message = message,
                Formula = formula
            });
        }
        /// <summary>
        /// A missing key leaves its field null. A key whose value is neither a string nor JSON null
        /// makes GetString throw InvalidOperationException. The result is always Success, even when
        /// both fields are null.
        /// </summary>
        protected OperationResult<GptResponse> GetGptResponse(JsonDocument json)
        {
            string? message = null;
            string? formula = null;

            if (json.RootElement.TryGetProperty("message", out var messageElement))
            {
                message = messageElement.GetString();
            }

            if (json.RootElement.TryGetProperty("formula", out var formulaElement))
            {
                formula = formulaElement.GetString();
            }

            return OperationResult.Success(new GptResponse()
            {
                Message = message,
                Formula = formula
            });
        }
    }
}
