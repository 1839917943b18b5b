using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.GPT;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Интерфейс для отправки любых сообщений
/// </summary>
public interface IGptService
{
    /// <summary>
    /// Read-only tag that tells implementations of this interface apart.
    /// </summary>
    public string GptType { get; }

    Task<IOperationResult<GptResponse>> SendMessageAsync(
        GptRequest input,
        CancellationToken cToken = default);
}
