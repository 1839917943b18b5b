namespace ZaldeTec.Core.Infrastructure.Helpers;

/// <summary>
/// Provides common functionality for core undo\redo operations.
/// </summary>
/// <typeparam name="T">Type of history objects.</typeparam>
public class History<T> : IHistory<T>
{
    /// <summary>
    /// No capacity limit and a default initial state.
    /// </summary>
    public History() { }

    /// <summary>
    /// Creates new instance of the <c>History</c> object.
    /// </summary>
    /// <param name="capacity">Defines capacity limit of the 'do' and 'undo' history object storages.</param>
    public History(int capacity) : this(capacity, default) { }

    /// <summary>
    /// Creates new instance of the <c>History</c> object.
    /// </summary>
    /// <param name="initialState">Defines initial history state value.</param>
    public History(T initialState) : this(default, initialState) { }

    /// <summary>
    /// Creates new instance of the <c>History</c> object.
    /// </summary>
    /// <param name="capacity">Defines capacity limit of the history object storages.</param>
    /// <param name="initialState">Defines initial history state value.</param>
    public History(int? capacity, T initialState)
    {
        _capacity = capacity;
        _initialState = initialState;
    }

    /// <summary>
    /// Adds new value to the 'do' history object storage.
    /// </summary>
    public void Do(T input)
    {
        // At capacity the oldest entry is dropped first: with capacity 3 a fourth Do keeps the
        // last three.
        if (_capacity != null && _undoList.Count == _capacity)
            _undoList.RemoveFirst();

        _undoList.AddLast(input);
        // A new action discards everything that could be redone.
        _redoList.Clear();
    }

    /// <summary>
    /// Performs 'undo' operation.
    /// </summary>
    public void Undo()
    {
        if (CanUndo)
        {
            // Moves the same node to the redo list, so values are not copied.
            LinkedListNode<T> node = _undoList.Last;
            _undoList.RemoveLast();
            _redoList.AddLast(node);
        }
    }

    /// <summary>
    /// Clears all history object storages.
    /// </summary>
    public void Clear()
    {
        // The initial state is kept, so CurrentState returns it after Clear.
        _undoList.Clear();
        _redoList.Clear();
    }

    /// <summary>
    /// Performs 'redo' operation.
    /// </summary>
    public void Redo()
    {
        if (CanRedo)
        {
            LinkedListNode<T> node = _redoList.Last;
            _redoList.RemoveLast();
            // Redo needs no capacity check: nodes only move between the lists, and Do clears redo,
            // so undo never exceeds capacity.
            _undoList.AddLast(node);
        }
    }

    /// <summary>
    /// Checks if the 'undo' operation can be performed.
    /// </summary>
    public bool CanUndo => _undoList.Count > 0;

    /// <summary>
    /// Checks if the 'redo' operation can be performed.
    /// </summary>
    public bool CanRedo => _redoList.Count > 0;

    /// <summary>
    /// Returns the current history state.
    /// </summary>
    public T CurrentState => CanUndo ? _undoList.Last.Value : _initialState;

    private readonly int? _capacity;
    private readonly T _initialState;

    private readonly LinkedList<T> _undoList = new();
    private readonly LinkedList<T> _redoList = new();
}
