/*
 * Declares three overloads that try to update an application's modified info, keyed by Guid, int
 * id or the entity, each with an optional modifier. Each overload reports success as a bool.
 */
namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationModifiedInfoService
{
	Task<bool> TryUpdateApplicationModifiedInfoAsync(Guid appId, string? modifiedBy = null,
		CancellationToken cToken = default);
	Task<bool> TryUpdateApplicationModifiedInfoAsync(int appId, string? modifiedBy = null,
		CancellationToken cToken = default);
	Task<bool> TryUpdateApplicationModifiedInfoAsync(Database.Entities.Application app, string? modifiedBy = null,
		CancellationToken cToken = default);
}
