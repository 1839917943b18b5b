/*
 * Mail sending; the constraint on K gives every request a Message, and the result is typed T.
 */
using ZaldeTec.Core.Infrastructure.Messages;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services
{
    public interface IMessageService<T, K> where K : IMessageRequest
    {
        Task<IOperationResult<T>> SendMailAsync(K message);
    }
}
