using Microsoft.AspNetCore.Mvc;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.ViewModels.GPT;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// GPT assistant: off in the default settings; with no API key set, the selected service (Chat) cannot
/// be built (the OpenAI client refuses an empty key) and the question is answered with the unexpected-error
/// reply before any outside service is called.
/// </summary>
[Collection("Server")]
public class GptAssistantTests(ServerFixture server)
{
    [Fact]
    public async Task The_assistant_is_off_and_refuses_without_an_api_key()
    {
        await using var scope = await server.CreateScopeAsync();

        var enabled = JobControllers.Create<SettingsApiController>(scope).IsEnabled();
        Assert.Equal(false, Assert.IsType<OkObjectResult>(enabled.Result).Value);

        var answer = await JobControllers.Create<ChatGptApiController>(scope).SendMessageAsync(new GptRequest { Message = "Sum of sales?" });
        var (status, value) = ProcessJobData.Unwrap(answer);
        Assert.Equal(500, status);
        Assert.Contains("UnexpectedExceptionHasOccurred", System.Text.Json.JsonSerializer.Serialize(value));
    }
}
