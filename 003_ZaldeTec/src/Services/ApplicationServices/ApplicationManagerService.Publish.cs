/*
 * Publishes a batch of applications into directories by delegating entirely to the publish
 * service. The single-application publish method elsewhere in this class also goes through here,
 * using one-element id lists.
 */
#region

using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application.PublishViewModels;
using CreateApplicationDirectoryViewModel = ZaldeTec.ViewModels.Application.PublishViewModels.CreateApplicationDirectoryViewModel;

#endregion

#region

using List = System.Collections.Generic.List<ZaldeTec.Models.Application>;

#endregion

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService {
    /// <summary>
    /// The id lists and the override flag are forwarded unchanged, so the publish service decides
    /// how application ids and directory ids relate.
    /// </summary>
    public async Task<IOperationResult<List>> PublishApplicationsAsync(string userId,
        List<Guid> applicationIds,
        List<int> dirrectoryIds,
        bool overrideApplication,
        bool isAdminApi) {
        var result = await _applicationPublishService.PublishApplicationAsync(
            userId,
            applicationIds,
            dirrectoryIds,
            overrideApplication,
            isAdminApi);

        return result;
    }
}
