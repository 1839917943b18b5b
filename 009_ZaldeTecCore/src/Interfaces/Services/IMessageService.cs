/*
 * Sends a K message request and returns a T operation result.
 */
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services;

public interface IMessageService<T, K> where K : IMessageRequest
{
    Task<IOperationResult<T>> SendMailAsync(
        K message,
        CancellationToken cToken = default);
}
