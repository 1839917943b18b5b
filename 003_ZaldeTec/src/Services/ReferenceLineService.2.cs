/*
 * Reads and saves the reference lines of a dashboard item, converting between repository models
 * and view models. Field references travel to clients as flat data keys with a "flat:" prefix. On
 * save the prefix is removed and each key is resolved to the id of a field on the same dashboard
 * item. CreateOrUpdateAsync replaces an item's whole set of lines inside a transaction.
 * DuplicateReferenceLineAsync chains GetAsync and CreateOrUpdateAsync to copy each original item's
 * lines onto its new item. The AutoMapper profile ignores conditional formatting, so the mapping
 * methods fill it in through the conditional service.
 */
using AutoMapper;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using ZaldeTec.Repositories.RepositoryModel.ReferenceLines;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModels.Responses.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services;

public class ReferenceLineService : IReferenceLineService
{
    private readonly IReferenceLineRepository _referenceLineRepository;
    private readonly IConditionalService _conditionalService;
    private readonly IDashboardItemFieldRepository _dashboardItemFieldRepository;
    /// <summary>
    /// Built in the constructor from a local configuration, so each service instance owns its own
    /// mapper.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;

    public ReferenceLineService(
        IReferenceLineRepository referenceLineRepository,
        IConditionalService conditionalService,
        IDashboardItemFieldRepository dashboardItemFieldRepository,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
    {
        _referenceLineRepository = referenceLineRepository;
        _conditionalService = conditionalService;
        _dashboardItemFieldRepository = dashboardItemFieldRepository;

        // Beyond member-by-name copying, the profile renames the field-key members (ValueFieldKey
        // to Value, ConditionalTitleFieldKey to ConditionalTitle, SourceFieldFlatDataKey to and
        // from Source). It also skips conditional formatting, which MapToViewModel and
        // MapToRepositoryModelAsync set by hand.
        MapperConfiguration config = new(x =>
        {
            x.CreateMap<ReferenceLineOutputRepositoryModel, ReferenceLineViewModel>()
                .ForMember(dest => dest.ConditionalDisplayViewModel,
                    opt => opt.MapFrom(src => src.ConditionalDisplay));

            x.CreateMap<ReferenceLineViewModel, ReferenceLineInputRepositoryModel>()
                    .ForMember(dest => dest.ConditionalDisplay,
                        opt => opt.MapFrom(src => src.ConditionalDisplayViewModel));

            // Value receives the bare key here; the "flat:" prefix is added afterwards in
            // MapToViewModel.
            x.CreateMap<LineSettingsOutputRepositoryModel, LineSettingsViewModel>()
                .ForMember(dest => dest.ConditionalFormatting, opt => opt.Ignore())
                .ForMember(dest => dest.Value, opt => opt.MapFrom(src => src.ValueFieldKey));

            // ConditionalFormats is left empty by the mapper and assigned in
            // MapToRepositoryModelAsync after field lookups.
            x.CreateMap<LineSettingsViewModel, LineSettingsInputRepositoryModel>()
                .ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());

            x.CreateMap<MarkSettingsOutputRepositoryModel, MarkSettingsViewModel>()
                .ForMember(dest => dest.ConditionalFormatting, opt => opt.Ignore())
                .ForMember(dest => dest.ConditionalTitle, opt => opt.MapFrom(src => src.ConditionalTitleFieldKey));

            x.CreateMap<MarkSettingsViewModel, MarkSettingsInputRepositoryModel>()
                .ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());

            x.CreateMap<ConditionalDisplayRepositoryModel, ConditionalDisplayViewModel>()
                .ForMember(dest => dest.Source, opt => opt.MapFrom(src => src.SourceFieldFlatDataKey));

            x.CreateMap<ConditionalDisplayViewModel, ConditionalDisplayRepositoryModel>()
                .ForMember(dest => dest.SourceFieldFlatDataKey, opt => opt.MapFrom(src => src.Source));
        });
        _mapper = config.CreateMapper();
        _transactionManager = transactionManager;
    }

    /// <summary>
    /// Loads every line whose DashboardItemId equals the given id. Any repository status other than
    /// Success or NotFound becomes an Error carrying the repository's exception, and thrown
    /// exceptions are wrapped the same way.
    /// </summary>
    public async Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> GetAsync(int dashboardItemId, CancellationToken cToken = default)
    {
        try
        {
            var result = await _referenceLineRepository.GetAllWhereAsync(new ReferenceLineRepositoryFilter()
            {
                DashboardItemId = new PropertyFilter<int?>
                {
                    Equal = dashboardItemId
                }
            }, cToken);

            switch (result.Status)
            {
                case StatusOperation.Success:
                    return OperationResult.Success(MapToViewModel(result.Result));

                case StatusOperation.NotFound:
                    return OperationResult.NotFound();

                case StatusOperation.Error:
                default:
                    return OperationResult.Error(result.Exception);
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Null input gives null output. Otherwise each line is mapped, and its non-empty keys are
    /// prefixed, so a key "total" becomes "flat:total". Empty or null keys stay as they are, so no
    /// bare "flat:" is produced. Formatting is read from the repository model because the mapper
    /// ignored it.
    /// </summary>
    private IEnumerable<ReferenceLineViewModel> MapToViewModel(IEnumerable<ReferenceLineOutputRepositoryModel>? repositoryModels)
    {
        if (repositoryModels == null)
        {
            return null;
        }
        var result = new List<ReferenceLineViewModel>();

        foreach (var repoModel in repositoryModels)
        {
            var viewModel = _mapper.Map<ReferenceLineViewModel>(repoModel);

            if (viewModel.Line != null)
            {
                if (!string.IsNullOrEmpty(viewModel.Line.Value))
                {
                    viewModel.Line.Value = $"flat:{viewModel.Line.Value}";
                }
                viewModel.Line.ConditionalFormatting = ConditionalService.MapToViewModel(repoModel.Line?.ConditionalFormats);
            }

            if (viewModel.Mark != null)
            {
                if (!string.IsNullOrEmpty(viewModel.Mark.ConditionalTitle))
                {
                    viewModel.Mark.ConditionalTitle = $"flat:{viewModel.Mark.ConditionalTitle}";
                }
                viewModel.Mark.ConditionalFormatting = ConditionalService.MapToViewModel(repoModel.Mark?.ConditionalFormats);
            }

            if (viewModel.ConditionalDisplayViewModel != null && !string.IsNullOrEmpty(viewModel.ConditionalDisplayViewModel.Source))
            {
                viewModel.ConditionalDisplayViewModel.Source = $"flat:{viewModel.ConditionalDisplayViewModel.Source}";
            }

            result.Add(viewModel);
        }

        return result;
    }

    public async Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> CreateOrUpdateAsync(
        int dashboardItemId,
        IEnumerable<ReferenceLineViewModel> models,
        CancellationToken cToken = default)
    {
        try
        {
            // Starting empty means a NotFound lookup falls through the switch and deletes nothing.
            var linesToRemove = Array.Empty<string>();
            var existingLines = await _referenceLineRepository.GetAllWhereAsync(new ReferenceLineRepositoryFilter()
            {
                DashboardItemId = new PropertyFilter<int?>
                {
                    Equal = dashboardItemId
                }
            }, cToken);

            switch (existingLines.Status)
            {
                case StatusOperation.Success:
                    linesToRemove = existingLines.Result.Select(x => x.Key).ToArray();
                    break;

                case StatusOperation.Error:
                    return OperationResult.Error(existingLines.Exception);
            }

            // Keeps stored keys that the input no longer contains. For example, stored {A, B, C}
            // with input {B, D} removes {A, C}, while B is updated and D is created below.
            linesToRemove = linesToRemove.Except(models.Select(x => x.Key)).ToArray();
            var saveModels = new List<ReferenceLineOutputRepositoryModel>();

            // The deletion and all upserts share this transaction. Every early return leaves the
            // using block before the commit line is reached.
            var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
            await using (transaction)
            {
                var deleteLinesResult = await _referenceLineRepository.RemoveAsync(linesToRemove, cToken);
                if (deleteLinesResult.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(deleteLinesResult.Exception);
                }

                // Each line's field keys are resolved to ids before the upsert. The saved output
                // models are collected so the response reflects what the repository stored.
                foreach (var model in models)
                {
                    var refLineRepositoryModel = await MapToRepositoryModelAsync(dashboardItemId, model, cToken);
                    var repoResult = await _referenceLineRepository.CreateOrUpdateAsync(dashboardItemId, refLineRepositoryModel, cToken);
                    switch (repoResult.Status)
                    {
                        case StatusOperation.Success:
                            saveModels.Add(repoResult.Result);
                            break;

                        case StatusOperation.Error:
                            // The first failed upsert ends the loop. Earlier upserts and the
                            // deletion are still inside the uncommitted transaction.
                            return OperationResult.Error(repoResult.Exception);
                    }
                }
                await transaction.CommitIfNotNullAsync(cToken);
            }
            // The saved models go through MapToViewModel again, so the returned keys carry the
            // "flat:" prefix like GetAsync results.
            return OperationResult.Success(MapToViewModel(saveModels));
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Each mapping entry pairs an original dashboard item id (the key) with its new item (the
    /// value), whose Id receives the copies. A null mapping throws, and an empty one returns an
    /// empty array without any lookups.
    /// </summary>
    public async Task<ICollection<ReferenceLineViewModel>> DuplicateReferenceLineAsync(
        IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(originalToNewDashboardItemMapping);

        if (originalToNewDashboardItemMapping.Count == 0)
        {
            return Array.Empty<ReferenceLineViewModel>();
        }

        var duplicatingRefLinesResult = new List<ReferenceLineViewModel>();
        foreach (var originalToNewDashboardItem in originalToNewDashboardItemMapping)
        {
            var refLinesResult = await GetAsync(originalToNewDashboardItem.Key, cToken);
            switch (refLinesResult.Status)
            {
                case StatusOperation.Success:
                    break;

                case StatusOperation.NotFound:
                    // An original item with no lines is skipped rather than treated as a failure.
                    continue;

                default:
                    // Unlike the other methods, failures here are thrown instead of returned as an
                    // OperationResult.
                    throw refLinesResult.Exception!;
            }

            // The copied view models keep their prefixed keys and line keys. CreateOrUpdateAsync
            // then resolves those keys against fields of the new item and removes any of that
            // item's lines whose keys were not copied.
            var createRefLinesResult = await CreateOrUpdateAsync(originalToNewDashboardItem.Value.Id, refLinesResult.Result!, cToken);

            if (createRefLinesResult.Status != StatusOperation.Success)
            {
                throw createRefLinesResult.Exception!;
            }

            duplicatingRefLinesResult.AddRange(createRefLinesResult.Result);
        }

        return duplicatingRefLinesResult;
    }

    /// <summary>
    /// Each non-empty key is stripped of "flat:" and looked up by flat data key and dashboard item
    /// id, and the first matching field's Id is stored. If no field matches, indexing the empty
    /// result throws. In CreateOrUpdateAsync that exception is caught and returned as an Error.
    /// </summary>
    private async Task<ReferenceLineInputRepositoryModel> MapToRepositoryModelAsync(
        int dashboardItemId,
        ReferenceLineViewModel viewModel,
        CancellationToken cToken = default)
    {
        var model = _mapper.Map<ReferenceLineInputRepositoryModel>(viewModel);
        if (viewModel.Line != null)
        {
            if (!string.IsNullOrEmpty(viewModel.Line.Value))
            {
                // The ordinal Replace removes every occurrence of "flat:" in the key, not only a
                // leading one.
                var lineField = await _dashboardItemFieldRepository.GetAllWhereAsync(new()
                {
                    FlatDataKey = new() { Equal = viewModel.Line.Value.Replace("flat:", "", StringComparison.Ordinal) },
                    DashboardItemId = new() { Equal = dashboardItemId }
                }, cToken);
                model.Line.ValueFieldId = lineField.Result![0].Id;
            }
            // ConditionalFormatting must be non-null whenever Line is set, because ToArray is
            // called on it directly.
            model.Line.ConditionalFormats = await _conditionalService.MapToRepositoryModelAsync(dashboardItemId, viewModel.Line.ConditionalFormatting.ToArray(), cToken);
        }
        if (viewModel.Mark != null)
        {
            if (!string.IsNullOrEmpty(viewModel.Mark.ConditionalTitle))
            {
                // The mark title key is stripped through
                // ConditionalService.GetFlatDataKeyWithoutPrefix instead of the inline Replace
                // used for the line and the display source.
                var conditionalTitle = await _dashboardItemFieldRepository.GetAllWhereAsync(new()
                {
                    FlatDataKey = new() { Equal = ConditionalService.GetFlatDataKeyWithoutPrefix(viewModel.Mark.ConditionalTitle) },
                    DashboardItemId = new() { Equal = dashboardItemId }
                }, cToken);
                model.Mark.ConditionalTitleFieldId = conditionalTitle.Result![0].Id;
            }
            // As with the line, ConditionalFormatting must be non-null whenever Mark is set.
            model.Mark.ConditionalFormats = await _conditionalService.MapToRepositoryModelAsync(dashboardItemId, viewModel.Mark.ConditionalFormatting.ToArray(), cToken);
        }

        if (viewModel.ConditionalDisplayViewModel != null
            && !string.IsNullOrEmpty(viewModel.ConditionalDisplayViewModel.Source))
        {
            var conditionalDisplay = await _dashboardItemFieldRepository.GetAllWhereAsync(new()
            {
                FlatDataKey = new() { Equal = viewModel.ConditionalDisplayViewModel.Source.Replace("flat:", "", StringComparison.Ordinal) },
                DashboardItemId = new() { Equal = dashboardItemId }
            }, cToken);
            // model.ConditionalDisplay comes from the mapper's ConditionalDisplayViewModel
            // mapping, so it is expected to exist whenever the view model's display is non-null.
            model.ConditionalDisplay.SourceFieldId = conditionalDisplay.Result![0].Id;
        }

        return model;
    }
}
