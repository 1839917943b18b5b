namespace ZaldeTec.Core.Infrastructure.Helpers;

/// <summary>
/// Интерфейс для истории изменений типа T.
/// </summary>
/// <typeparam name="T">Тип, изменения которого нужно отслеживать.</typeparam>
public interface IHistory<T>
{
    /// <summary>
    /// Создает клон объекта
    /// </summary>
    /// <param name="input">Снимок состояния</param>
    void Do(T input);

    /// <summary>
    /// Провести операцию отмены изменений
    /// </summary>
    void Undo();

    /// <summary>
    /// Провести операцию возобновления 
    /// </summary>
    void Redo();

    /// <summary>
    /// Очистить историю
    /// </summary>
    void Clear();

    /// <summary>
    /// True if Undo is possible
    /// </summary>
    bool CanUndo { get; }

    /// <summary>
    /// True if Redo is possible
    /// </summary>
    bool CanRedo { get; }

    /// <summary>
    /// Current state of object
    /// </summary>
    T CurrentState { get; }
}
