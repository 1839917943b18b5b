namespace ZaldeTec.Models.Interfaces;

/// <summary>
/// Контракт об отношении модели к группам доступа
/// </summary>
public interface IGroupedModel
{
    /// <summary>
    /// Уникальный идентификатор модели
    /// </summary>
    int Id { get; }

    /// <summary>
    /// Название группы доступа(действует исключительно на коллекции URelation)
    /// </summary>
    string Groups { get; }

    /// <summary>
    /// Перечень названий элементов, определяющих поля группы доступа
    /// </summary>
    string[] DependantItemNames { get; }
}
