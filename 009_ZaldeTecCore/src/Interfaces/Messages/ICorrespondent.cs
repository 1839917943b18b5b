/*
 * A mail party, given as read-only Name and Address strings.
 */
namespace ZaldeTec.Core.Interfaces.Messages;

public interface ICorrespondent
{
    string Name { get; }
    string Address { get; }
}
