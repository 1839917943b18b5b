/*
 * Sends a user's message to a foundation-model completion endpoint over plain HTTP and maps the
 * reply to a GptResponse. SendMessage loads and decrypts the API key as ChatGPTService does,
 * builds a model URI from the directory ID and model settings, and posts the prompt resource, the
 * RESPONSE_FORMAT instruction and the user text. Malformed reply text is handled in three steps: a
 * direct JSON parse, a parse of the first brace-balanced block after line filtering and quote
 * normalization, and finally a regex pull of the message and formula fields. The private helpers
 * serve only those fallback steps.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Resources.FileResources;
using ZaldeTec.ViewModels.ChatGPT;

namespace ZaldeTec.Services.GPT;

/// <summary>
/// Сервис YandexGPT
/// </summary>
public sealed partial class YandexGPTService : BaseGPTService
{
    private const string REQUEST_URL = "https://llm.api.cloud.yandex.net/foundationModels/v1/completion"; //URL-адрес
    private const string GPT_TYPE = "Yandex";

    private readonly ISettingsService _settingsService;
    private readonly ICredentialsService _credentialsService;

    public YandexGPTService(ISettingsService settingsService, ICredentialsService credentialsService)
    {
        _settingsService = settingsService;
        _credentialsService = credentialsService;
    }

    /// <summary>
    /// Получить тип GPT
    /// </summary>
    /// <returns>Значение перечисления GPT</returns>
    public override string GetGPTType()
    {
        return GPT_TYPE;
    }

    /// <summary>
    /// Отправить сообщение в GPT
    /// </summary>
    /// <param name="input">Запрос GPT</param>
    /// <returns>Операционный результат ответа GPT</returns>
    public override async Task<IOperationResult<GptResponse>> SendMessage(GptRequest input)
    {
        try
        {
            var gptSettings = _settingsService.GetSettingsByGroup<GPTSettings>();

            var apiKeyResult = await _settingsService.GetRawSettingValueAsync(SettingsGroup.gpt, "apiKey");
            string apiKeyEncrypted;
            // Only Success lets the method continue; Exception and NotFound keep their own status,
            // and any other status becomes an Error naming the settings call.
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

            string apiKey;
            // A decryption failure is wrapped as "Cannot decrypt API key." with the original
            // exception inside.
            try
            {
                apiKey = _credentialsService.DecryptCredential(apiKeyEncrypted);
            }
            catch (Exception e)
            {
                return OperationResult.Error<GptResponse>(new Exception("Cannot decrypt API key.", e));
            }

            // Because a default is passed, GetSettingsValue never throws here; a missing or empty
            // setting yields the literal text "directory ID", which then goes into both the model
            // URI and the x-folder-id header.
            var directoryID = GetSettingsValue(gptSettings.DirIdYandex, "dirIdYandex", "directory ID");
            
            string? option = gptSettings.ModelYandex.GetSelectedOption()?.Value;
            // An unselected or empty model option falls back to "yandexgpt/latest".
            var modelUri = string.IsNullOrEmpty(option) ? "yandexgpt/latest" : option; // ID модели GPT

            var modelUriFull = $"gpt://{directoryID}/{modelUri}";

            var contexts = FileResources.prompt;

            // Streaming is off so one complete reply arrives, a low temperature keeps answers
            // close to deterministic, and both system messages come before the user text.
            var httpContent = new StringContent(JsonSerializer.Serialize(new
            {
                modelUri = modelUriFull,
                completionOptions = new
                {
                    stream = false,
                    temperature = 0.1,
                },
                messages = new[]
                {
                    new { role = "system", text = contexts },
                    new { role = "system", text = RESPONSE_FORMAT },
                    new { role = "user", text = input.Message }
                },
            }), System.Text.Encoding.UTF8, "application/json");

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, REQUEST_URL);
            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            // The decrypted key goes in an Authorization header with the Api-Key scheme, and the
            // folder header repeats the directory ID used in the model URI.
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Api-Key", apiKey);
            httpRequestMessage.Headers.Add("x-folder-id", directoryID);
            httpRequestMessage.Content = httpContent;

            var httpClient = new HttpClient();
            var response = await httpClient.SendAsync(httpRequestMessage);

            // The body is read before the status check so the error branch can include it in its
            // message.
            var str = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                JObject jsonObject = JObject.Parse(str);
                // The reply text sits at result.alternatives[0].message.text; a missing node
                // throws and the outer catch returns an Error.
                var text = (string)jsonObject["result"]["alternatives"][0]["message"]["text"];
                JsonDocument resultJson;
                try
                {
                    resultJson = JsonDocument.Parse(text);

                }
                catch
                {
                    // Second attempt: cut out the first balanced block and normalize quotes; if
                    // ExtractFirstBlock returns null, the Replace call in NormalizeJsonString
                    // throws and control also reaches the regex step.
                    try
                    {
                        resultJson = JsonDocument.Parse(NormalizeJsonString(ExtractFirstBlock(text)));
                    }
                    catch
                    {
                        // Last resort: pull each field by regex; a field that is not found becomes
                        // null in the response.
                        var msg = ExtractField(text, "message");
                        var formul = ExtractField(text, "formula");

                        return GetGptResponse(msg, formul);
                    }
                }

                return GetGptResponse(resultJson);
            }

            // A non-success status returns an Error carrying the status code and the raw response
            // body.
            return OperationResult.Error<GptResponse>(new Exception($"{response.StatusCode}: {str}"));
        }
        catch (Exception e)
        {
            return OperationResult.Error<GptResponse>(e);
        }
    }

    /// <summary>
    /// Finds the first '{' and scans forward counting braces until they balance; in `ok
    /// {"a":{"b":1}} done` the count goes 1, 2, 1, 0 and the slice includes the final '}' because
    /// currentIndex is advanced after each check. Returns null when there is no '{' or the braces
    /// never balance; braces inside string values are counted like any others.
    /// </summary>
    private static string ExtractFirstBlock(string input)
    {
        int startIndex = input.IndexOf('{'); // Находим индекс первого `{`
        if (startIndex == -1)
        {
            return null; // Если `{` не найден, возвращаем null
        }

        int braceCount = 1; // Счётчик скобок
        int currentIndex = startIndex + 1;

        // Проходим по строке, пока не встретим баланс скобок
        while (braceCount > 0 && currentIndex < input.Length)
        {
            if (input[currentIndex] == '{') braceCount++;
            if (input[currentIndex] == '}') braceCount--;
            currentIndex++;
        }

        if (braceCount == 0)  // Если баланс достигнут, вырезаем блок
        {
            string cleanedJson = input[startIndex..currentIndex];
            return CleanUpJson(cleanedJson);
        }

        return null; // Если JSON-блок не найден
    }

    /// <summary>
    /// Keeps only lines that contain a colon or, once trimmed, start with '{' or end with '}', so a
    /// prose line without a colon inside the block is dropped. Splitting is on '\n' only, so any
    /// '\r' stays on kept lines.
    /// </summary>
    private static string CleanUpJson(string input)
    {

        // Убираем строки, которые содержат `{` или `}` без ключей или значений
        string[] lines = input.Split('\n').Where(line => line.Contains(':') || line.Trim().StartsWith("{") || line.Trim().EndsWith("}")).ToArray();
        return string.Join("\n", lines);
    }

    private static string NormalizeJsonString(string input)
    {
        // Замена кавычек “” на нормальные
        input = input.Replace("“", "\"").Replace("”", "\"");

        // Экранирование незакрытых кавычек внутри значений
        return EscapeQuotesInJsonValues(input);
    }

    /// <summary>
    /// Each match of colon, optional whitespace and a quoted run without inner quotes is rewritten
    /// as colon, one space and the quoted run, so `:"x"` becomes `: "x"`.
    /// </summary>
    private static string EscapeQuotesInJsonValues(string input)
    {
        // Ищем строки вида: `: "значение"` и экранируем двойные кавычки внутри них
        return MyRegex().Replace(input, match =>
        {
            string value = match.Groups[2].Value.Replace("\"", "\\\""); // Экранируем только `"`
            return $": \"{value}\"";
        });
    }

    private static string? ExtractField(string input, string fieldName)
    {
        // The capture stops at the first following quote; in `"formula": "=A1+B1"` it yields
        // =A1+B1, and a missing field returns null.
        string pattern = $"\"{fieldName}\"\\s*:\\s*\"([^\"]*)\"";
        Match match = Regex.Match(input, pattern);

        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        return null;
    }
    
    /// <summary>
    /// Group 1 is the whitespace after the colon and group 2 the text between the quotes;
    /// EscapeQuotesInJsonValues uses only group 2.
    /// </summary>
    [GeneratedRegex(@":(\s*)""([^""]*)""")]
    private static partial Regex MyRegex();
}
