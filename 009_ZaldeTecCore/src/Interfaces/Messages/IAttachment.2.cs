/*
 * Named attachment with a content type and a file payload of type T.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface IAttachment<T>
    {
        string Name { get; }
        string ContentType { get; }
        T File { get; }
    }
}
