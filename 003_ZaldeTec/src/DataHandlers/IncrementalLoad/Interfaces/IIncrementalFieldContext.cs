/*
 * Exposes one read-only incremental field id for incremental loading contexts.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

public interface IIncrementalFieldContext
{
    public int IncrementalFieldId { get; }
}
