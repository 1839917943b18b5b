// Stand-in for the old Betalgo OpenAI package (v7/8, namespaces OpenAI, OpenAI.Managers,
// OpenAI.ObjectModels.*, OpenAI.Extensions), which no registry here serves. It holds only the
// members the web app calls (Startup.cs: AddOpenAIService; Services/GPT/ChatGptService.cs:
// OpenAIService, ChatCompletion.CreateCompletion, ChatMessage.FromSystem/FromUser, the result's
// Successful/Choices/Error). CreateCompletion really calls the OpenAI chat-completions endpoint
// over HTTP with the given API key; an HTTP or API error comes back as Successful = false.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenAI.Interfaces;
using OpenAI.Managers;
using OpenAI.ObjectModels.RequestModels;
using OpenAI.ObjectModels.ResponseModels;

namespace OpenAI
{
    public class OpenAiOptions
    {
        public const string SettingKey = "OpenAIServiceOptions";

        public string? ApiKey { get; set; }

        public string BaseDomain { get; set; } = "https://api.openai.com/";

        public string ApiVersion { get; set; } = "v1";
    }
}

namespace OpenAI.Interfaces
{
    public interface IChatCompletionService
    {
        Task<ChatCompletionCreateResponse> CreateCompletion(ChatCompletionCreateRequest chatCompletionCreate,
            string? modelId = null, CancellationToken cancellationToken = default);
    }

    public interface IOpenAIService
    {
        IChatCompletionService ChatCompletion { get; }
    }
}

namespace OpenAI.Managers
{
    public class OpenAIService : IOpenAIService, IChatCompletionService, IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private readonly HttpClient _httpClient;
        private readonly OpenAiOptions _options;

        public OpenAIService(OpenAiOptions settings, HttpClient? httpClient = null)
        {
            _options = settings ?? throw new ArgumentNullException(nameof(settings));
            _httpClient = httpClient ?? new HttpClient();
            _httpClient.BaseAddress ??= new Uri(settings.BaseDomain);
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", settings.ApiKey);
        }

        public IChatCompletionService ChatCompletion => this;

        public async Task<ChatCompletionCreateResponse> CreateCompletion(ChatCompletionCreateRequest chatCompletionCreate,
            string? modelId = null, CancellationToken cancellationToken = default)
        {
            if (modelId != null)
                chatCompletionCreate.Model = modelId;

            using var response = await _httpClient.PostAsJsonAsync(
                $"{_options.ApiVersion}/chat/completions", chatCompletionCreate, JsonOptions, cancellationToken);
            var result = await response.Content.ReadFromJsonAsync<ChatCompletionCreateResponse>(JsonOptions, cancellationToken)
                         ?? new ChatCompletionCreateResponse();
            result.HttpStatusCode = response.StatusCode;
            return result;
        }

        public void Dispose() => _httpClient.Dispose();
    }
}

namespace OpenAI.ObjectModels.RequestModels
{
    public class ChatMessage
    {
        public ChatMessage(string role, string? content)
        {
            Role = role;
            Content = content;
        }

        [JsonPropertyName("role")]
        public string Role { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }

        public static ChatMessage FromSystem(string content) => new("system", content);

        public static ChatMessage FromUser(string content) => new("user", content);

        public static ChatMessage FromAssistant(string content) => new("assistant", content);
    }

    public class ChatCompletionCreateRequest
    {
        [JsonPropertyName("messages")]
        public IList<ChatMessage> Messages { get; set; } = new List<ChatMessage>();

        [JsonPropertyName("model")]
        public string? Model { get; set; }
    }
}

namespace OpenAI.ObjectModels.ResponseModels
{
    public class Error
    {
        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonPropertyName("code")]
        public JsonElement? Code { get; set; }
    }

    public class ChatChoiceResponse
    {
        [JsonPropertyName("index")]
        public int? Index { get; set; }

        [JsonPropertyName("message")]
        public ChatMessage Message { get; set; } = new("assistant", null);

        [JsonPropertyName("finish_reason")]
        public string? FinishReason { get; set; }
    }

    public class ChatCompletionCreateResponse
    {
        [JsonPropertyName("choices")]
        public List<ChatChoiceResponse> Choices { get; set; } = new();

        [JsonPropertyName("model")]
        public string? Model { get; set; }

        [JsonPropertyName("error")]
        public Error? Error { get; set; }

        [JsonIgnore]
        public System.Net.HttpStatusCode HttpStatusCode { get; set; }

        /// <summary>
        /// True when the service answered without an error object.
        /// </summary>
        [JsonIgnore]
        public bool Successful => Error == null && (int)HttpStatusCode is >= 200 and < 300;
    }
}

namespace OpenAI.Extensions
{
    public static class OpenAIServiceCollectionExtensions
    {
        /// <summary>
        /// Registers <see cref="IOpenAIService"/> with the options of the configuration section
        /// "OpenAIServiceOptions" (ApiKey, BaseDomain, ApiVersion).
        /// </summary>
        public static IServiceCollection AddOpenAIService(this IServiceCollection services)
        {
            services.AddHttpClient<IOpenAIService, OpenAIService>((httpClient, provider) =>
            {
                var options = new OpenAiOptions();
                provider.GetRequiredService<IConfiguration>().GetSection(OpenAiOptions.SettingKey).Bind(options);
                return new OpenAIService(options, httpClient);
            });
            return services;
        }
    }
}
