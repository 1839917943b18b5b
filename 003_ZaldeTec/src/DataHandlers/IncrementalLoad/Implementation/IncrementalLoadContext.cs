/*
 * Holds per-load settings; TransferId defaults to a new GUID string per instance unless
 * initialized.
 */
namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation;

public sealed class IncrementalLoadContext
{
    public string? UserId { get; init; }

    public string? DatasetDestinationSchemaName { get; init; }

    public string TransferId { get; init; } = Guid.NewGuid().ToString();
}
