/*
 * Sends a user's message to a chat-completion model through the OpenAI SDK and turns the reply
 * into a GptResponse. SendMessage reads the GPT settings group for the chosen model, then fetches
 * the encrypted apiKey raw setting and decrypts it with the credentials service. It sends the
 * prompt resource, the user text and the base class's RESPONSE_FORMAT instruction. The model's
 * JSON answer is mapped by the base GetGptResponse(JsonDocument) to message and formula, and every
 * failure path, thrown exceptions included, ends as an OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using OpenAI;
using OpenAI.Managers;
using OpenAI.ObjectModels;
using OpenAI.ObjectModels.RequestModels;
using OpenAI.ObjectModels.ResponseModels;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ViewModels.ChatGPT;

namespace ZaldeTec.Services.GPT
{
    /// <summary>
    /// Сервис ChatGPT
    /// </summary>
    public sealed class ChatGPTService : BaseGPTService
    {
        private readonly ISettingsService _settingsService;
        private readonly ICredentialsService _credentialsService;

        /// <summary>
        /// Returned by GetGPTType; the base class puts it into the error text when GetSettingsValue
        /// finds neither a value nor a default.
        /// </summary>
        private const string GPT_TYPE = "Chat";

        public ChatGPTService(ISettingsService settingsService, ICredentialsService credentialsService)
        {
            _settingsService = settingsService;
            _credentialsService = credentialsService;
        }

        /// <summary>
        /// Отправить сообщение в GPT
        /// </summary>
        /// <param name="input">Запрос GPT</param>
        /// <returns>Операционный результат ответа GPT</returns>
        public override async Task<IOperationResult<GptResponse>> SendMessage([FromBody] GptRequest input)
        {
            // The outer catch turns anything thrown below, such as a network failure or a
            // JsonException from parsing the reply, into an Error result.
            try
            {
                var gptSettings = _settingsService.GetSettingsByGroup<GPTSettings>();

                var apiKeyResult = await _settingsService.GetRawSettingValueAsync(SettingsGroup.gpt, "apiKey");
                string apiKeyEncrypted;
                // Only Success lets the method continue; Exception and NotFound are passed on with
                // their own status, and any other status becomes an Error naming the settings
                // call.
                switch (apiKeyResult.Status)
                {
                    case StatusOperation.Success:
                        apiKeyEncrypted = apiKeyResult.Result!;
                        break;

                    case StatusOperation.Exception:
                        return OperationResult.Error<GptResponse>(apiKeyResult.Exception!);

                    case StatusOperation.NotFound:
                        return OperationResult.NotFound<GptResponse>(new Exception("Setting 'gpt.apiKey' not found."));

                    default:
                        string method = nameof(_settingsService.GetRawSettingValueAsync);
                        return OperationResult.Error<GptResponse>(new Exception($"Unexpected status '{apiKeyResult.Status}' of operation '{method}'."));
                }

                string? optionValue = gptSettings.ModelGPT.GetSelectedOption()?.Value;
                // An unselected or empty model option falls back to "gpt-3.5-turbo".
                var modelGPT = string.IsNullOrEmpty(optionValue) ? "gpt-3.5-turbo" : optionValue;

                string apiKey;
                // A decryption failure is wrapped so the caller sees "Cannot decrypt API key."
                // with the original exception as its inner exception.
                try
                {
                    apiKey = _credentialsService.DecryptCredential(apiKeyEncrypted);
                }
                catch (Exception e)
                {
                    return OperationResult.Error<GptResponse>(new Exception("Cannot decrypt API key.", e));
                }

                var contexts = FileResources.prompt;

                var sdk = new OpenAIService(new OpenAiOptions()
                {
                    ApiKey = apiKey
                });

                // Message order is the prompt resource as system context, then the user text, then
                // the JSON-format instruction as a final system message.
                ChatCompletionCreateResponse completionResult = await sdk.ChatCompletion.CreateCompletion(new ChatCompletionCreateRequest()
                {
                    Messages = new List<ChatMessage>
                    {
                        ChatMessage.FromSystem(contexts),
                        ChatMessage.FromUser(input.Message!),
                        ChatMessage.FromSystem(RESPONSE_FORMAT)
                    },
                    Model = modelGPT
                });


                if (completionResult.Successful)
                {
                    // Only the first choice is read; its content must itself be valid JSON,
                    // otherwise Parse throws and the outer catch returns an Error.
                    var contentJson = JsonDocument.Parse(completionResult.Choices.First().Message.Content);
                    return GetGptResponse(contentJson);
                }

                // On an unsuccessful call the result carries the API's error code and message
                // joined as "code: message".
                return OperationResult.Error<GptResponse>(new Exception($"{completionResult.Error!.Code}: {completionResult.Error!.Message}"));
            }
            catch (Exception e)
            {
                return OperationResult.Error<GptResponse>(e);
            }
        }

        /// <summary>
        /// Получить тип GPT
        /// </summary>
        /// <returns>Значение перечисления GPT</returns>
        public override string GetGPTType()
        {
            return GPT_TYPE;
        }
    }
}
