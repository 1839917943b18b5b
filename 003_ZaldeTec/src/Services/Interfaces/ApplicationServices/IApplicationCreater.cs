/*
 * Declares building an ApplicationInfoExportViewModel for an existing entity under given access
 * modifiers. It also declares creating an Application from a view model, a user id and a creator
 * string.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.Interfaces.ApplicationServices;

public interface IApplicationCreater
{
	Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModelAsync(Database.Entities.Application application,
		ResourceModifierViewModel accessModifiers, CancellationToken cToken = default);
	
	Task<IOperationResult<Database.Entities.Application>> CreateApplicationAsync(
		ApplicationViewModel applicationModel, string userId, string createdBy);
}
