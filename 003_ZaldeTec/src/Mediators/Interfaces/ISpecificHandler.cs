/*
 * Handles one message type T, constrained to IMessage, asynchronously with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Interfaces
{
    public interface ISpecificHandler<T> where T : IMessage
    {
        Task HandleSpecificMessageAsync(T message, CancellationToken cToken = default);
    }
}
