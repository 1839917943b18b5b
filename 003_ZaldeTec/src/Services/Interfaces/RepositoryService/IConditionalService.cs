/*
 * Declares how a dashboard item's conditional formatting rules become repository input models.
 * They come either from client view models or from output models already read from storage.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IConditionalService
{
    Task<List<ConditionalFormatInputRepositoryModel>> MapToRepositoryModelAsync(
        int dashboardItemId,
        ConditionalFormatViewModel[] viewModels,
        CancellationToken cToken = default);

    /// <summary>
    /// Turns existing output models into input models bound to the given dashboard item id, so one
    /// item's rules can be reproduced on another.
    /// </summary>
    Task<ICollection<ConditionalFormatInputRepositoryModel>> CopyRepositoryModelsAsync(
        int dashboardItemId,
        IReadOnlyCollection<ConditionalFormatOutputRepositoryModel> formatOutputRepositoryModel,
        CancellationToken cToken = default);
}
