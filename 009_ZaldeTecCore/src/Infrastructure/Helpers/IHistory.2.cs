/*
 * Contract for an undo/redo history over states of type T, with Clear and read-only CanUndo,
 * CanRedo and CurrentState.
 */
namespace ZaldeTec.Core.Infrastructure.Helpers;
public interface IHistory<T>
{
    void Do(T input);
    void Undo();
    void Redo();
    bool CanUndo { get; }
    bool CanRedo { get; }
    T CurrentState { get; }
    void Clear();
}
