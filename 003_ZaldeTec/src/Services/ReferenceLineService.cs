/*
 * Loads and saves the reference lines of a dashboard item, converting between repository models
 * and view models. On reading, AutoMapper copies the plain members, then MapToViewModel adds a
 * "flat:" prefix to each stored field key and fills conditional formatting through
 * ConditionalService. On writing, MapToRepositoryModelAsync strips that prefix and resolves each
 * key to a field id within the same dashboard item. CreateOrUpdateAsync replaces the item's whole
 * set of lines inside a transaction, and DuplicateReferenceLineAsync chains GetAsync and
 * CreateOrUpdateAsync to copy lines from original items to new ones.
 */
using AutoMapper;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using ZaldeTec.Repositories.RepositoryModel.ReferenceLines;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services;

public class ReferenceLineService : IReferenceLineService
{
    private readonly IReferenceLineRepository _referenceLineRepository;
    private readonly IConditionalService _conditionalService;
    private readonly IDashboardItemFieldService _dashboardItemFieldService;
    /// <summary>
    /// Built in the constructor from the private configuration below rather than injected, so these
    /// maps apply only inside this service.
    /// </summary>
    private readonly IMapper _mapper;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;


    public ReferenceLineService(
        IReferenceLineRepository referenceLineRepository, IConditionalService conditionalService,
        IDashboardItemFieldService dashboardItemFieldService, ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
    {
        _referenceLineRepository = referenceLineRepository;
        _conditionalService = conditionalService;
        _dashboardItemFieldService = dashboardItemFieldService;
        _mapper = new Mapper(new MapperConfiguration(x =>
        {
            // The conditional display member has a different name on each side, so it is mapped
            // explicitly in both directions.
            x.CreateMap<ReferenceLineOutputRepositoryModel, ReferenceLineViewModel>()
                .ForMember(dest => dest.ConditionalDisplayViewModel, opt => opt.MapFrom(src => src.ConditionalDisplay));

            x.CreateMap<ReferenceLineViewModel, ReferenceLineInputRepositoryModel>()
                .ForMember(dest => dest.ConditionalDisplay, opt => opt.MapFrom(src => src.ConditionalDisplayViewModel));

            // ConditionalFormatting is ignored because MapToViewModel fills it afterwards from the
            // repository model's ConditionalFormats. Value takes the raw ValueFieldKey, and the
            // "flat:" prefix is added later.
            x.CreateMap<LineSettingsOutputRepositoryModel, LineSettingsViewModel>()
                .ForMember(dest => dest.ConditionalFormatting, opt => opt.Ignore())
                .ForMember(dest => dest.Value, opt => opt.MapFrom(src => src.ValueFieldKey));

            // ConditionalFormats and the field id are not produced by this map;
            // MapToRepositoryModelAsync sets both after resolving them against the database.
            x.CreateMap<LineSettingsViewModel, LineSettingsInputRepositoryModel>()
                .ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());

            x.CreateMap<MarkSettingsOutputRepositoryModel, MarkSettingsViewModel>()
                .ForMember(dest => dest.ConditionalFormatting, opt => opt.Ignore())
                .ForMember(dest => dest.ConditionalTitle, opt => opt.MapFrom(src => src.ConditionalTitleFieldKey));

            x.CreateMap<MarkSettingsViewModel, MarkSettingsInputRepositoryModel>()
                .ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());

            // Source and SourceFieldFlatDataKey carry the key without its prefix; adding and
            // stripping "flat:" happens outside the mapper.
            x.CreateMap<ConditionalDisplayRepositoryModel, ConditionalDisplayViewModel>()
                .ForMember(dest => dest.Source, opt => opt.MapFrom(src => src.SourceFieldFlatDataKey));

            x.CreateMap<ConditionalDisplayViewModel, ConditionalDisplayRepositoryModel>()
                .ForMember(dest => dest.SourceFieldFlatDataKey, opt => opt.MapFrom(src => src.Source));
        }));
        _transactionManager = transactionManager;
    }

    /// <summary>
    /// Returns every reference line whose dashboard item id equals the argument. A NotFound status
    /// is passed through unchanged, and DuplicateReferenceLineAsync relies on it to skip items that
    /// have no lines.
    /// </summary>
    public async Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> GetAsync(int dashboardItemId, CancellationToken cToken = default)
    {
        try
        {
            var repositoryResult = await _referenceLineRepository.GetAllWhereAsync(new ReferenceLineRepositoryFilter
            {
                DashboardItemId = new() { Equal = dashboardItemId }
            }, cToken);

            return repositoryResult.Status switch
            {
                StatusOperation.Success => OperationResult.Success<IEnumerable<ReferenceLineViewModel>>(MapToViewModel(repositoryResult.Result)!),
                StatusOperation.Exception => OperationResult.Error(repositoryResult.Exception!),
                StatusOperation.NotFound => OperationResult.NotFound(),
                _ => OperationResult.Error(repositoryResult.Exception!)
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown by the repository or by mapping is returned as an Error result
            // instead of propagating.
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Returns null only for null input; an empty sequence gives an empty list. Callers use the
    /// null-forgiving operator because they pass only successful results.
    /// </summary>
    private IEnumerable<ReferenceLineViewModel>? MapToViewModel(IEnumerable<ReferenceLineOutputRepositoryModel>? repositoryModels)
    {
        if (repositoryModels is null)
        {
            return null;
        }

        var viewModels = new List<ReferenceLineViewModel>();

        foreach (var repositoryModel in repositoryModels)
        {
            var viewModel = _mapper.Map<ReferenceLineViewModel>(repositoryModel);
            if (viewModel.Line is not null)
            {
                // A stored key "sales" becomes "flat:sales". Null or empty keys are left as they
                // are, so a line with no value field gets no prefix.
                if (!string.IsNullOrEmpty(viewModel.Line.Value))
                {
                    viewModel.Line.Value = $"flat:{viewModel.Line.Value}";
                }

                // Formats come from the repository model because the mapper ignores this member.
                viewModel.Line.ConditionalFormatting = ConditionalService.MapToViewModel(repositoryModel.Line?.ConditionalFormats);
            }

            if (viewModel.Mark is not null)
            {
                if (!string.IsNullOrEmpty(viewModel.Mark.ConditionalTitle))
                {
                    viewModel.Mark.ConditionalTitle = $"flat:{viewModel.Mark.ConditionalTitle}";
                }

                viewModel.Mark.ConditionalFormatting = ConditionalService.MapToViewModel(repositoryModel.Mark?.ConditionalFormats);
            }

            // Conditional display carries no formatting, so only its source key gets the prefix.
            if (viewModel.ConditionalDisplayViewModel is not null)
            {
                if (!string.IsNullOrEmpty(viewModel.ConditionalDisplayViewModel.Source))
                {
                    viewModel.ConditionalDisplayViewModel.Source = $"flat:{viewModel.ConditionalDisplayViewModel.Source}";
                }
            }

            viewModels.Add(viewModel);
        }

        return viewModels;
    }

    /// <summary>
    /// Treats the models as the full desired set for the item: stored lines whose keys are absent
    /// are removed, and every incoming line is upserted. The returned lines are mapped back, so
    /// their keys carry the "flat:" prefix again.
    /// </summary>
    public async Task<OperationResult<IEnumerable<ReferenceLineViewModel>>> CreateOrUpdateAsync(int dashboardItemId, IEnumerable<ReferenceLineViewModel> models, CancellationToken cToken = default)
    {
        try
        {
            var oldRefLinesResult = await _referenceLineRepository.GetAllWhereAsync(new ReferenceLineRepositoryFilter
            {
                DashboardItemId = new() { Equal = dashboardItemId }
            }, cToken);

            // Stays empty when the lookup reports NotFound or any status other than Success or
            // Exception, so nothing is removed in that case.
            string[] linesToRemove = [];

            switch (oldRefLinesResult.Status)
            {
                case StatusOperation.Success:
                    linesToRemove = oldRefLinesResult.Result!.Select(x => x.Key).ToArray();
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error(oldRefLinesResult.Exception!);
                default:
                    break;
            }

            // With stored keys A, B and C and incoming keys B and D, this leaves A and C to
            // remove. Except also removes duplicate keys.
            linesToRemove = linesToRemove.Except(models.Select(x => x.Key)).ToArray();



            var result = new List<ReferenceLineOutputRepositoryModel>();
            // The transaction begins only after the read. An early return before the commit below
            // leaves it uncommitted when it is disposed.
            await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

            // Called even when the array is empty.
            var linesRemoveResult = await _referenceLineRepository.RemoveAsync(linesToRemove, cToken);

            if (linesRemoveResult.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(linesRemoveResult.Exception!);
            }

            // Mapping throws InvalidOperationException when a referenced field is missing; the
            // outer catch turns it into an Error result before any commit. Upsert statuses other
            // than Success and Exception add nothing to the result and do not stop the loop.
            foreach (var refLineViewModel in models)
            {
                var refLineRepositoryInput = await MapToRepositoryModelAsync(dashboardItemId, refLineViewModel, cToken);
                var upsertResult = await _referenceLineRepository.CreateOrUpdateAsync(dashboardItemId, refLineRepositoryInput, cToken);
                switch (upsertResult.Status)
                {
                    case StatusOperation.Success:
                        result.Add(upsertResult.Result!);
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error(upsertResult.Exception!);
                }
            }

            // Reached only after every removal and upsert has run without an Exception status.
            await transaction.CommitIfNotNullAsync(cToken);

            return OperationResult.Success<IEnumerable<ReferenceLineViewModel>>(MapToViewModel(result)!);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Copies the lines of each original item (the key) to its new item (the value) and returns all
    /// created lines together. Failures throw instead of returning a result. Because field keys are
    /// resolved against the new item's id, the new item must already have fields with the same flat
    /// data keys.
    /// </summary>
    public async Task<ICollection<ReferenceLineViewModel>> DuplicateReferenceLineAsync(
        IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(originalToNewDashboardItemMapping);

        if (originalToNewDashboardItemMapping.Count == 0)
        {
            // An empty mapping returns at once without querying anything.
            return [];
        }

        var duplicatingRefLinesResult = new List<ReferenceLineViewModel>();

        foreach (var entry in originalToNewDashboardItemMapping)
        {
            var oldItemViewModelReferenceLines = await GetAsync(entry.Key, cToken);

            switch (oldItemViewModelReferenceLines.Status)
            {
                case StatusOperation.Success:
                    // The prefixed keys from GetAsync are the form that MapToRepositoryModelAsync
                    // expects, so the lines can be written back without further conversion.
                    var linesOperationResult = await CreateOrUpdateAsync(entry.Value.Id, oldItemViewModelReferenceLines.Result!, cToken);

                    if (linesOperationResult.Status != StatusOperation.Success)
                    {
                        // Any non-success status, including NotFound from the write, is thrown as
                        // its Exception.
                        throw linesOperationResult.Exception!;
                    }

                    duplicatingRefLinesResult.AddRange(linesOperationResult.Result!);
                    break;
                case StatusOperation.NotFound:
                    // Continue if no reference lines were taken from old dashboard item
                    continue;
                default:
                    throw oldItemViewModelReferenceLines.Exception!;
            }
        }

        return duplicatingRefLinesResult;
    }

    /// <summary>
    /// Resolves each prefixed key to the id of a dashboard item field with the same flat data key
    /// in the given item. For example, Line.Value "flat:sales" looks up FlatDataKey "sales" and
    /// stores the first match's Id as ValueFieldId.
    /// </summary>
    private async Task<ReferenceLineInputRepositoryModel> MapToRepositoryModelAsync(int dashboardItemId, ReferenceLineViewModel viewModel,
        CancellationToken cToken = default)
    {
        var result = _mapper.Map<ReferenceLineInputRepositoryModel>(viewModel);

        if (viewModel.Line is not null)
        {
            if (!string.IsNullOrEmpty(viewModel.Line.Value))
            {
                var lineValueFieldResult = (await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                {
                    FlatDataKey = new() { Equal = viewModel.Line.Value.Replace("flat:", "", StringComparison.Ordinal) },
                    DashboardItemId = new() { Equal = dashboardItemId }
                }, cToken)).ToArray();

                // No matching field aborts the whole mapping with an exception, whichever of the
                // three lookups fails.
                if (!lineValueFieldResult.Any())
                {
                    throw new InvalidOperationException("DashboardItemField is not found.");
                }

                result.Line!.ValueFieldId = lineValueFieldResult.First().Id;
            }

            // Runs even when Value is empty, so formats are saved for lines with no value field
            // too.
            result.Line!.ConditionalFormats = await _conditionalService.MapToRepositoryModelAsync(dashboardItemId, viewModel.Line.ConditionalFormatting.ToArray(), cToken);
        }

        if (viewModel.Mark is not null)
        {
            if (!string.IsNullOrEmpty(viewModel.Mark.ConditionalTitle))
            {
                var markValueFieldResult = (await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                {
                    FlatDataKey = new()
                    {
                        Equal = ConditionalService.GetFlatDataKeyWithoutPrefix(viewModel.Mark.ConditionalTitle)
                    },
                    DashboardItemId = new() { Equal = dashboardItemId }
                }, cToken)).ToArray();

                if (!markValueFieldResult.Any())
                {
                    throw new InvalidOperationException("DashboardItemField is not found.");
                }

                result.Mark!.ConditionalTitleFieldId = markValueFieldResult.First().Id;
            }

            result.Mark!.ConditionalFormats = await _conditionalService.MapToRepositoryModelAsync(dashboardItemId, viewModel.Mark.ConditionalFormatting.ToArray(), cToken);
        }

        // Conditional display has no formats, so only its source field id is resolved.
        if (viewModel.ConditionalDisplayViewModel is not null)
        {
            if (!string.IsNullOrEmpty(viewModel.ConditionalDisplayViewModel.Source))
            {
                var conditionalDisplaySourceResult = (await _dashboardItemFieldService.GetAllWhereAsync(new DashboardItemFieldRepositoryFilter
                {
                    FlatDataKey = new()
                    {
                        Equal = viewModel.ConditionalDisplayViewModel.Source.Replace("flat:", "", StringComparison.Ordinal)
                    },
                    DashboardItemId = new() { Equal = dashboardItemId }
                }, cToken)).ToArray();

                if (!conditionalDisplaySourceResult.Any())
                {
                    throw new InvalidOperationException("DashboardItemField is not found.");
                }

                result.ConditionalDisplay!.SourceFieldId = conditionalDisplaySourceResult.First().Id;
            }
        }

        return result;
    }
}
