namespace ZaldeTec.Core.Interfaces.Common;

/// <summary>
/// A message a publisher hands to its subscribers.
/// </summary>
public interface IMessage
{
}
