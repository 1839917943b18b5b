/*
 * Turns conditional format view models for a dashboard item into repository input models. It also
 * copies existing output models onto a dashboard item.
 */
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IConditionalService
{
    Task<List<ConditionalFormatInputRepositoryModel>> MapToRepositoryModelAsync(int dashboardItemId,
        ConditionalFormatViewModel[] viewModels, CancellationToken cToken = default);

    /// <summary>
    /// Returns a nullable collection, so callers must handle null as well as an empty result.
    /// </summary>
    Task<ICollection<ConditionalFormatInputRepositoryModel>?> CopyRepositoryModelsAsync(int dashboardItemId,
        IReadOnlyCollection<ConditionalFormatOutputRepositoryModel> formatOutputRepositoryModel,
        CancellationToken cToken = default);
}
