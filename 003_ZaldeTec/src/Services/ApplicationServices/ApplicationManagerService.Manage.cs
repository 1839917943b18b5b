/*
 * Updates application owners by passing the caller's id, the requested owner changes and the
 * admin-API flag straight to the embedded application service, and returns its task without
 * awaiting it.
 */
#region

using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application.ApplicationPermissionViewModels;

#endregion

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService {
    public Task<IOperationResult<List<Application>>> ApplicationOwnersUpdateAsync(string userId,
        ApplicationOwnersUpdateViewModel applicationOwnerUpdate, bool isAdminApi) {
        return _applicationEmbeddedService.ApplicationOwnersUpdateAsync(userId, applicationOwnerUpdate, isAdminApi);
    }
}
