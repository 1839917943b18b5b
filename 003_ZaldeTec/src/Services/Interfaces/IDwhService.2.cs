/*
 * Declares fetching the DWH data source in read-write or read-only form, and deciding for a given
 * data set whether DWH is used.
 */
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IDwhService
{
    Task<DataSource> GetDwhReadAndWriteAsync(CancellationToken cToken = default);
    Task<DataSource> GetDwhReadOnlyAsync(CancellationToken cToken = default);
    bool UseDwh(DataSet dataset);
}
