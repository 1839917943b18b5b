using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Betalgo.Ranul.OpenAI.ObjectModels.RequestModels;
using ZaldeTec.Core;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.ViewModels.GPT;
using ZaldeTec.Resources.FileResources;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldeTec.Services.GPT
{
    public sealed partial class YandexGptService : BaseGptService
    {
        private const string REQUEST_URL = "https://llm.api.cloud.yandex.net/foundationModels/v1/completion";

        private readonly ISettingsService _settingsService;
        private readonly ICredentialsService _credentialsService;
        private readonly IStringLocalizer<SharedResource> _localizer;

        public override string GptType => "Yandex";

        public YandexGptService(ISettingsService settingsService, ICredentialsService credentialsService,
            IStringLocalizer<SharedResource> localizer)
        {
            _settingsService = settingsService;
            _credentialsService = credentialsService;
            _localizer = localizer;
        }

        public async override Task<IOperationResult<GptResponse>> SendMessageAsync(GptRequest input, CancellationToken cToken = default)
        {
            try
            {
                var gptSetting = _settingsService.GetSettingsByGroup<GPTSettings>();

                var apiKeyResult = await _settingsService.GetRawSettingValueAsync(ZaldeTec.Core.Enums.SettingsGroup.gpt, "apiKey", cToken);

                // Maps the settings lookup status to a result in the same way as the chat service:
                // only Success continues.
                switch (apiKeyResult.Status)
                {
                    case StatusOperation.Success:
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error<GptResponse>(apiKeyResult.Message, apiKeyResult.Exception);
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound<GptResponse>(apiKeyResult.Message ?? _localizer["SettingNotFound", ("'gpt.apiKey'")]);
                    default:
                        const string method = nameof(_settingsService.GetRawSettingValueAsync);
                        return OperationResult.Error<GptResponse>(new UnexpectedOperationStatusException(apiKeyResult.Status, method));
                }

                string apiKey;
                // This inner try gives decryption failures their own localized message instead of
                // the generic catch at the end.
                try
                {
                    apiKey = _credentialsService.DecryptCredential(apiKeyResult.Value!);
                }
                catch (Exception ex)
                {
                    return OperationResult.Error<GptResponse>(_localizer["CannotDecryptApiKey"], ex);
                }

                // The directory ID is read through the base helper and used twice: inside the
                // model URI and in the x-folder-id header.
                string dirId = GetSettingsValue(gptSetting.DirIdYandex, "dirIdYandex", "directory ID");

                var model = gptSetting.ModelYandex.GetSelectedOption()?.Value;

                var finalModel = string.IsNullOrEmpty(model) ? "yandexgpt/latest" : model;

                var modelUri = "gpt://" + dirId + "/" + finalModel;

                var summary = FileResources.prompt;

                // stream=false asks for a single complete reply and the low temperature keeps
                // output close to deterministic; here both system messages come before the user
                // message.
                using var content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        modelUri,
                        completionOptions = new { stream = false, temperature = 0.1 },
                        messages = new[]
                        {
                            new { role = "system", text = summary },
                            new { role = "system", text = @"
Сформируй ответ в json формате:
{ ""message"": ""messageValue"", ""formula"": ""formulaValue"" },
где messageValue - полный текст ответа без формулы, а formulaValue - формула из ответа.
Ответ должен быть **строго в формате JSON**
**Важно:** Экранируй все двойные кавычки как `\""`. Проверь, чтобы JSON был валидным. Если формула или текст содержат специальные символы, замени их на ASCII-эквиваленты." },
                            new { role = "user", text = input.Message }
                        }
                    }),
                    Encoding.UTF8,
                    "application/json"
                );


                using var request = new HttpRequestMessage(HttpMethod.Post, REQUEST_URL);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                // The decrypted key is sent under the Api-Key authorization scheme rather than
                // Bearer.
                request.Headers.Authorization = new AuthenticationHeaderValue("Api-Key", apiKey);
                request.Headers.Add("x-folder-id", dirId);
                request.Content = content;

                // The client is created per call and disposed when the method returns.
                using var httpClient = new HttpClient();
                var r = await httpClient.SendAsync(request);

                // The body is read before the status check so it can be included in the error
                // results below.
                var responseMessage = await r.Content.ReadAsStringAsync();

                if (r.IsSuccessStatusCode)
                {
                    // If any key in this path is missing, the indexer yields null and ToString
                    // throws; the outer catch turns that into an Error result.
                    var resultMessage = JObject.Parse(responseMessage)!["result"]![ "alternatives"] ![0]![ "message"] ![ "text"]!.ToString();
                    JsonDocument gptMessage;

                    try
                    {
                        gptMessage = JsonDocument.Parse(resultMessage);
                    }
                    catch
                    {
                        try
                        {
                            // Second stage: isolate the first brace block and fix its quotes. If
                            // no block is found, ExtractFirstBlock returns null,
                            // NormalizeJsonString then throws, and control reaches the third
                            // stage.
                            gptMessage = JsonDocument.Parse(NormalizeJsonString(ExtractFirstBlock(resultMessage)));
                        }
                        catch
                        {
                            // Third stage: pull each field out with a regex; either value is null
                            // when its field is not found.
                            var message = ExtractField(resultMessage, "message");
                            var formula = ExtractField(resultMessage, "formula");

                            return GetGptResponse(message, formula);
                        }
                    }

                    return GetGptResponse(gptMessage);
                }

                if (r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    return OperationResult.AccessDenied<GptResponse>(responseMessage);
                }

                // StatusCode prints as its enum name, for example "BadRequest: {body}".
                return OperationResult.Error<GptResponse>($"{r.StatusCode}: {responseMessage}");
            }
            catch (Exception ex)
            {
                return OperationResult.Error<GptResponse>(ex);
            }
        }

        /// <summary>
        /// Scans from the first '{' and counts nesting depth, so the returned slice ends at the
        /// matching '}'. It returns null when there is no '{' or when the braces never balance. For
        /// example, in the input x {"a":{"b":1}} y the counter goes 1, 2, 1, 0 and the slice is
        /// {"a":{"b":1}}. Braces inside string values are counted as well.
        /// </summary>
        private static string? ExtractFirstBlock(string input)
        {
            // Найти индекс первой открывающей фигурной скобки
            int startIdx = input.IndexOf('{');
            if (startIdx == -1)
                return null;

            // Начинаем поиск закрывающей скобки
            int counter = 1;
            int currentIdx = startIdx + 1;

            while (counter > 0 && currentIdx < input.Length)
            {
                if (input[currentIdx] == '{')
                    counter++;
                else if (input[currentIdx] == '}')
                    counter--;

                // The index advances past the closing brace before the loop exits, so the
                // exclusive range end below still includes that brace.
                currentIdx++;
            }

            // Проверка, что закрывающая скобка найдена
            if (counter == 0)
                return CleanUpJson(input[startIdx..currentIdx]);

            return null;
        }

        private static string CleanUpJson(string input)
        {
            // Пример фильтрации строк с недопустимыми элементами
            var correctedLines = input.Split("\n").Where(line => line.Contains(":") || line.Trim().StartsWith("{") || line.Trim().EndsWith("}")).ToArray();
            return string.Join("\n", correctedLines);
        }

        private static string NormalizeJsonString(string input)
        {
            // Исправление кавычек на правильные двойные
            input = input.Replace("“", "\"").Replace("”", "\"");

            // Заменяем кавычки внутри значений с помощью регулярных выражений
            return EscapeQuotesInJsonValues(input);
        }

        private static string EscapeQuotesInJsonValues(string input)
        {
            // Each match (colon, optional whitespace, quoted value without inner quotes) is
            // rewritten as a colon, one space and the quoted value; for example, "message":"hi"
            // becomes "message": "hi".
            return MyRegex().Replace(input, match =>
            {
                // Экранируем кавычки внутри значений
                string innerContent = match.Groups[2].Value.Replace("\"", "\\\"");
                return $": \"{innerContent}\"";
            });
        }

        private static string? ExtractField(string input, string fieldName)
        {
            // Matches "fieldName" : "value" with any whitespace around the colon and returns the
            // text of the first match; for example, fieldName formula on {"formula": "a+b"} gives
            // a+b.
            var regexPattern = $"\"{fieldName}\"\\s*:\\s*\"([^\"]*)\"";
            var match = Regex.Match(input, regexPattern);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// The GeneratedRegex attribute requires both the method and the containing class to be
        /// partial.
        /// </summary>
        [GeneratedRegex(":(\\s*)\"([^\"]*)\"")]
        private static partial Regex MyRegex();
    }
}
