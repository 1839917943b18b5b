/*
 * Contract for an object that replaces a data set, awaited with optional cancellation.
 */
namespace ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;

public interface IDataSetReplaceable
{
    Task ReplaceDataSetAsync(CancellationToken cToken = default);
}
