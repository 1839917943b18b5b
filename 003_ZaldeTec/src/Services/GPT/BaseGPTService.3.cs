using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.ChatGPT;
using System;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using System.Text.Json;

namespace ZaldeTec.Services.GPT
{
    /// <summary>
    /// Базовый сервис GPT
    /// </summary>
    public abstract class BaseGPTService : IGptService
    {
        /// <summary>
        /// Sent as a system message with every request. The keys "message" and "formula" named here
        /// must match the property names read in GetGptResponse(JsonDocument).
        /// </summary>
        private protected const string RESPONSE_FORMAT = "\nСформируй ответ в json формате:\n{ \"message\": \"messageValue\", \"formula\": \"formulaValue\" },\nгде messageValue - полный текст ответа без формулы, а formulaValue - формула из ответа.\nОтвет должен быть **строго в формате JSON**\n**Важно:** Экранируй все двойные кавычки как `\\\"`. Проверь, чтобы JSON был валидным. Если формула или текст содержат специальные символы, замени их на ASCII-эквиваленты."; //Формат ответа GPT

        /// <summary>
        /// Получить тип GPT
        /// </summary>
        /// <returns>Тип GPT</returns>
        public abstract string GetGPTType();

        /// <summary>
        /// Отправляет сообщение в GPT
        /// </summary>
        /// <param name="input">Объект запроса в GPT</param>
        /// <returns>Объект ответа GPT</returns>
        public abstract Task<IOperationResult<GptResponse>> SendMessage(GptRequest input);

        #region Protected members

        /// <summary>
        /// Возвращает значение переданного параметра GPT. Для получения значения задействуется метаданные GPT
        /// </summary>
        /// <param name="chatGptSettings">Метаданные GPT</param>
        /// <param name="settingName">Имя перемнной GPT</param>
        /// <param name="defaultValue">Значение по умолчанию</param>
        /// <returns>Значение переменной, или значение по умолчанию</returns>
        /// <exception cref="Exception">Выбрасывается в случае, когда значения и дефолтного значения нет</exception>
        protected string GetSettingsValue(SettingMetadata? chatGptSettings, string settingName,
            string? defaultValue = null)
        {
            // An empty stored value counts as missing, so it falls back to the default just like a
            // null setting.
            if (chatGptSettings != null && !string.IsNullOrEmpty(chatGptSettings.Value))
            {
                return chatGptSettings.Value;
            }

            // Throws only when there is neither a non-empty value nor a default. Callers that pass
            // a default never reach the exception.
            return defaultValue ?? throw new Exception($"There is no {settingName} setting for {GetGPTType()} GPT");
        }

        /// <summary>
        /// Получить объект ответа GPT из строки
        /// </summary>
        /// <param name="message">Сообщение от GPT</param>
        /// <param name="formula">Формула, если она есть</param>
        /// <returns>Сообщение в виде объекта из строки</returns>
        protected OperationResult<GptResponse> GetGptResponse(string message, string formula)
        {
            return OperationResult.Success(new GptResponse()
            {
                Message = message,
                Formula = formula
            });
        }

        /// <summary>
        /// Получить объект ответа GPT из JSON (в формате, определённом в constraints)
        /// </summary>
        /// <param name="json">JSON-ответ от GPT</param>
        /// <returns>Сообщение в виде объекта из JSON</returns>
        protected OperationResult<GptResponse> GetGptResponse(JsonDocument json)
        {
            string? message = null;
            string? formula = null;

            // A missing key leaves the field null instead of failing. GetString throws if the
            // property is present but is neither a string nor null.
            if (json.RootElement.TryGetProperty("message", out JsonElement responseElem))
            {
                message = responseElem.GetString();
            }

            if (json.RootElement.TryGetProperty("formula", out JsonElement formulaElem))
            {
                formula = formulaElem.GetString();
            }

            // Always returns Success, even when both fields are null.
            return OperationResult.Success(new GptResponse()
            {
                Message = message,
                Formula = formula
            });
        }

        #endregion
    }
}
