namespace ZaldeTec.Core.Interfaces.FileContents;

/// <summary>
/// Простейшая сущность
/// </summary>
public interface ISimpleEntity
{
    int Id { get; }
    string Name { get; }
}
