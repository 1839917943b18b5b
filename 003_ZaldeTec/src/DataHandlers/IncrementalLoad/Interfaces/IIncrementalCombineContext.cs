namespace ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;

/// <summary>
/// A transfer context that also names the incremental field: the modes that read new rows by a
/// field's values.
/// </summary>
public interface IIncrementalCombineContext : IIncrementalContext, IIncrementalFieldContext
{
}
