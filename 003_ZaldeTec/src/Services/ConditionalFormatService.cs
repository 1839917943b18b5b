/*
 * Reads, saves and copies the conditional formats of dashboard items. The format repository
 * handles storage, and the conditional service maps between view models and repository models.
 * GetAsync and CreateOrUpdateAsync wrap every outcome, thrown exceptions included, in an
 * OperationResult. DuplicateFormatsAsync instead lets failures surface as exceptions. Each
 * successful path ends by mapping the repository's result back to view models with the static
 * ConditionalService.MapToViewModel.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

namespace ZaldeTec.Services;

public class ConditionalFormatService : IConditionalFormatService
{
    private readonly IDashboardItemConditionalFormatRepository _dashboardItemConditionalFormatRepository;
    private readonly IConditionalService _conditionalService;

    public ConditionalFormatService(IDashboardItemConditionalFormatRepository dashboardItemConditionalFormatRepository, IConditionalService conditionalService)
    {
        _dashboardItemConditionalFormatRepository = dashboardItemConditionalFormatRepository;
        _conditionalService = conditionalService;
    }

    public async Task<OperationResult<List<ConditionalFormatViewModel>>> GetAsync(int dashboardItemId,
        CancellationToken cToken = default)
    {
        try
        {
            // The filter matches the exact DashboardItemId; any non-success status becomes an
            // error result carrying the repository's exception.
            var repositoryResponse = await _dashboardItemConditionalFormatRepository.GetAllWhereAsync(
                new()
                {
                    DashboardItemId = new()
                    {
                        Equal = dashboardItemId
                    }
                }, cToken);

            return repositoryResponse.Status != StatusOperation.Success
                ? OperationResult.Error<List<ConditionalFormatViewModel>>(repositoryResponse.Exception!)
                : OperationResult.Success(ConditionalService.MapToViewModel(repositoryResponse.Result!));
        }
        catch (Exception? e)
        {
            return OperationResult.Error<List<ConditionalFormatViewModel>>(e);
        }
    }

    public async Task<OperationResult<List<ConditionalFormatViewModel>>> CreateOrUpdateAsync(int dashboardItemId,
        IEnumerable<ConditionalFormatViewModel> models,
        CancellationToken cToken = default)
    {
        try
        {
            // The models are materialised to an array once before mapping, so the incoming
            // sequence is enumerated a single time; the mapping also receives the item id.
            var mappedModels = await _conditionalService.MapToRepositoryModelAsync(dashboardItemId, models.ToArray(), cToken);


            var repositoryResponse =
                await _dashboardItemConditionalFormatRepository.CreateOrUpdateAsync(dashboardItemId, mappedModels
                    , cToken);

            // The repository's returned result, not the input models, is mapped back, so callers
            // get what the repository reports after saving.
            return repositoryResponse.Status != StatusOperation.Success
                ? OperationResult.Error<List<ConditionalFormatViewModel>>(repositoryResponse.Exception!)
                : OperationResult.Success(ConditionalService.MapToViewModel(repositoryResponse.Result!));
        }
        catch (Exception? e)
        {
            return OperationResult.Error<List<ConditionalFormatViewModel>>(e);
        }
    }

    /// <summary>
    /// Copies the formats of each original item (the key) to the new item in its value, one item at
    /// a time, and returns view models for all copies created.
    /// </summary>
    public async Task<ICollection<ConditionalFormatViewModel>> DuplicateFormatsAsync(
        IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(originalToNewDashboardItemMapping);

        // An empty mapping returns an empty array without calling the repository.
        if (originalToNewDashboardItemMapping.Count == 0) return Array.Empty<ConditionalFormatViewModel>();

        var duplicatedFormats = new List<ConditionalFormatViewModel>();

        foreach (var item in originalToNewDashboardItemMapping)
        {
            var repositoryResponse =
                await _dashboardItemConditionalFormatRepository.GetAllWhereAsync(
                    new()
                    {
                        DashboardItemId = new()
                        {
                            Equal = item.Key
                        }
                    }, cToken);

            if (repositoryResponse.Status != StatusOperation.Success)
            {
                // A NotFound status skips this item with nothing copied; any other failure stops
                // the remaining items.
                if (repositoryResponse.Status != StatusOperation.NotFound) throw repositoryResponse.Exception!;
                continue;
            }
            
            // The copies are built for the new item's Id and then saved under that same Id.
            var copyModels = await _conditionalService.CopyRepositoryModelsAsync(item.Value.Id, repositoryResponse.Result!, cToken);

            var createResponse =
                await _dashboardItemConditionalFormatRepository.CreateOrUpdateAsync(item.Value.Id, copyModels, cToken);

            // A failed save throws, which ends the loop and returns no list.
            if (createResponse.Status != StatusOperation.Success) throw createResponse.Exception!;

            duplicatedFormats.AddRange(ConditionalService.MapToViewModel(createResponse.Result!));
        }

        // For example, the mapping {5 → item 12, 7 → item 13}, where item 7 gets NotFound, yields
        // only the copies of item 5's formats, attached to item 12.
        return duplicatedFormats;
    }
}
