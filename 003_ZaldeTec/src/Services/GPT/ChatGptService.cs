/*
 * Sends one user message to an OpenAI chat-completion model and turns the reply into a GptResponse
 * operation result. It reads the GPT settings group, fetches the stored apiKey setting, decrypts
 * it, picks a model, and sends a three-message conversation. The conversation holds the shared
 * prompt resource, the user text, and a closing system instruction that asks for a JSON object
 * with message and formula fields. The first choice's content is then parsed as JSON. Failures at
 * every stage come back as OperationResult values rather than exceptions, so callers only need to
 * check the result status.
 */
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Mvc;
using Betalgo.Ranul.OpenAI.Managers;
using ZaldeTec.Core;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.ViewModels.GPT;
using Betalgo.Ranul.OpenAI.ObjectModels.RequestModels;
using ZaldeTec.Resources.FileResources;
using System.Text.Json;

namespace ZaldeTec.Services.GPT
{
    public sealed class ChatGptService : BaseGptService
    {
        private readonly ISettingsService _settingsService;
        private readonly ICredentialsService _credentialsService;
        private readonly IStringLocalizer<SharedResource> _localizer;

        public override string GptType => "Chat";

        public ChatGptService(ISettingsService settingsService, ICredentialsService credentialsService,
            IStringLocalizer<SharedResource> localizer)
        {
            _settingsService = settingsService;
            _credentialsService = credentialsService;
            _localizer = localizer;
        }

        public override async Task<IOperationResult<GptResponse>> SendMessageAsync([FromBody] GptRequest input, CancellationToken cToken = default)
        {
            try
            {
                var gptSetting = _settingsService.GetSettingsByGroup<GPTSettings>();

                // The key is stored encrypted, so the raw setting value is fetched here and
                // decrypted below; the settings object read above is used only for the model
                // choice.
                var apiKeyResult = await _settingsService.GetRawSettingValueAsync(ZaldeTec.Core.Enums.SettingsGroup.gpt, "apiKey", cToken);

                switch (apiKeyResult.Status)
                {
                    case StatusOperation.Success:
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error<GptResponse>(apiKeyResult.Message, apiKeyResult.Exception);
                    case StatusOperation.NotFound:
                        // A null message from the settings service is replaced by a localized text
                        // that names the missing 'gpt.apiKey' setting.
                        return OperationResult.NotFound<GptResponse>(apiKeyResult.Message ?? _localizer["SettingNotFound", ("'gpt.apiKey'")]);
                    default:
                        // Any other status value is reported as unexpected, together with the name
                        // of the call that produced it.
                        const string method = nameof(_settingsService.GetRawSettingValueAsync);
                        return OperationResult.Error<GptResponse>(new UnexpectedOperationStatusException(apiKeyResult.Status, method));
                }

                string apiKey;

                // This inner try gives decryption failures their own localized message instead of
                // falling into the generic catch at the end.
                try
                {
                    apiKey = _credentialsService.DecryptCredential(apiKeyResult.Value!);
                }
                catch (Exception ex)
                {
                    return OperationResult.Error<GptResponse>(_localizer["CannotDecryptApiKey"], ex);
                }

                var model = gptSetting.ModelGPT.GetSelectedOption()?.Value;
                // If no option is selected, or the selected value is empty, the model falls back
                // to gpt-3.5-turbo; for example, GetSelectedOption returning null gives a null
                // model and so the default.
                var finalModel = string.IsNullOrEmpty(model) ? "gpt-3.5-turbo" : model;

                var summary = FileResources.prompt;

                // A new client is built on each call with the key just decrypted.
                var service = new OpenAIService(new Betalgo.Ranul.OpenAI.OpenAIOptions() { ApiKey = apiKey });

                // The JSON-format instruction is sent as the last message, after the user text.
                var completionResult = await service.ChatCompletion.CreateCompletion(new ChatCompletionCreateRequest
                {
                    Messages =
                    [
                        ChatMessage.FromSystem(summary),
                        ChatMessage.FromUser(input.Message), ChatMessage.FromSystem(@"
Сформируй ответ в json формате:
{ ""message"": ""messageValue"", ""formula"": ""formulaValue"" },
где messageValue - полный текст ответа без формулы, а formulaValue - формула из ответа.
Ответ должен быть **строго в формате JSON**
**Важно:** Экранируй все двойные кавычки как `\""`. Проверь, чтобы JSON был валидным. Если формула или текст содержат специальные символы, замени их на ASCII-эквиваленты.")
                    ],
                    Model = finalModel
                }, cancellationToken: cToken);

                if (completionResult.Successful)
                {
                    // Parse throws if the model returned text that is not valid JSON, and First
                    // throws if there are no choices; the outer catch turns either case into an
                    // Error result.
                    var gptMessage = JsonDocument.Parse(completionResult.Choices.First().Message.Content!);

                    return GetGptResponse(gptMessage);
                }
                else
                {
                    var errorMessage = completionResult.Error?.Message;

                    // HTTP 401 and 403 become AccessDenied; any other failure becomes an Error
                    // whose text is "code: message" taken from the API error.
                    if (completionResult.HttpStatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                    {
                        return OperationResult.AccessDenied<GptResponse>(errorMessage);
                    }

                    return OperationResult.Error<GptResponse>($"{completionResult.Error?.Code}: {errorMessage}");
                }
            }
            catch (Exception ex)
            {
                return OperationResult.Error<GptResponse>(ex);
            }
        }
    }
}
