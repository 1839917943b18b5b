/*
 * Declares three overloads that try to update an application's modified info. They take the
 * application as a Guid, as an int id or as the model itself, return a bool, and accept an
 * optional modifiedBy that defaults to null.
 */
#nullable enable
using ZaldeTec.Models;

namespace ZaldeTec.Services.Interfaces;

public interface IApplicationModifiedInfoService
{
    Task<bool> TryUpdateApplicationModifiedInfoAsync(Guid appId, string? modifiedBy = null, CancellationToken cToken = default);
    Task<bool> TryUpdateApplicationModifiedInfoAsync(int appId, string? modifiedBy = null, CancellationToken cToken = default);
    Task<bool> TryUpdateApplicationModifiedInfoAsync(Application app, string? modifiedBy = null, CancellationToken cToken = default);
}
