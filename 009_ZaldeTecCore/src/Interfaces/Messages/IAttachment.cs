namespace ZaldeTec.Core.Interfaces.Messages;

/// <summary>
/// Реквизиты письма
/// </summary>
public interface IAttachment<T>
{
    /// <summary>
    /// T sets the payload type, so one contract serves any file representation.
    /// </summary>
    string Name { get; }
    string ContentType { get; }

    /// <summary>
    /// An array of bytes containing the content of the file that should be attached to the message.
    /// </summary>
    T File { get; }
}
