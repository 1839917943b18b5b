/*
 * Mail party with a display name and an address.
 */
namespace ZaldeTec.Core.Interfaces.Messages
{
    public interface ICorrespondent
    {
        string Name { get; }
        string Address { get; }
    }
}
