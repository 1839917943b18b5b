/*
 * Declares sending a GptRequest to get a GptResponse inside an operation result, plus a GptType
 * string.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.ViewModels.ChatGPT;

namespace ZaldeTec.Services.Interfaces;

public interface IGptService
{
   string GptType { get; }
   Task<IOperationResult<GptResponse>> SendMessageAsync(GptRequest input, CancellationToken cToken = default);
}
