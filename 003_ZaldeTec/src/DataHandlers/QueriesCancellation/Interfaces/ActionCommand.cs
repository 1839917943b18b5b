/*
 * Wraps a database command with an optional callback that Dispose runs on that command.
 */
namespace ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

public sealed class ActionCommand<TDBCommand> : IDisposable
{
    private readonly Action<TDBCommand>? _whenDisposing;
    
    public bool CanMakeActionWhenDispose => _whenDisposing is not null;

    public ActionCommand(TDBCommand command, Action<TDBCommand>? whenDisposing = null)
    {
        Command = command;
        _whenDisposing = whenDisposing;
    }

    public bool IsActionPerformedAfterDisposing { get; private set; }

    public TDBCommand Command { get; }

    public void Dispose()
    {
        _whenDisposing?.Invoke(Command);

        // This is set even when there is no callback. A second Dispose runs the callback again.
        IsActionPerformedAfterDisposing = true;
    }
}
