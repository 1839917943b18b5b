/*
 * Read-only integer Id and Name pair describing an entity.
 */
namespace ZaldeTec.Core.Interfaces.FileContents;

public interface ISimpleEntity
{
    int Id { get; }
    string Name { get; }
}
