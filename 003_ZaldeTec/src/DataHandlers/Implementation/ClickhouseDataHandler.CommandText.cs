using ClickHouse.Client.ADO;
using ZaldeTec.Infrastructure.Extensions;

namespace ZaldeTec.DataHandlers.Implementation;

// The command overload of InitAndExecuteCancellableCommandAsync, from the piece
// ClickhouseDataHandler.7.2.cs (kept out as a repeat); the .4.2 piece reuses one command.
public sealed partial class ClickhouseDataHandler
{
    public static Task<int> InitAndExecuteCancellableCommandAsync(
        CancellationTokenSource tokenSource,
        ClickHouseCommand command,
        string commandText)
    {
        // The text is set before execution, and the command's row count is returned unchanged.
        command.CommandText = commandText;
        return command.ExecuteCancellableNonQueryAsync(tokenSource);
    }
}
