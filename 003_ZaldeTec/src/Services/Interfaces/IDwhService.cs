/*
 * Gives the warehouse data source, read-write or read-only, and whether a data set uses it.
 */
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;

public interface IDwhService
{
    DataSource GetDwhReadAndWrite();
    Task<DataSource> GetDwhReadAndWriteAsync(CancellationToken cToken = default);
    Task<DataSource> GetDwhReadOnlyAsync(CancellationToken cToken = default);

    bool UseDwh(DataSet dataset);
}
