/*
 * Base request carrying only the message text.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface IMessageRequest
    {
        string Message { get; }
    }
}
