/*
 * Synchronises an application's saved filters with a newly applied set of filter groups, and reads
 * or deletes them. Application filter relations link an application id to a filter id, while the
 * filter details, keyed by DataSetFieldId, are stored through the dimension filter service. The
 * save path loads the relations, then creates, updates or deletes dimension filters inside one
 * ambient transaction, so a failure that returns early leaves nothing committed. Reads use the
 * same relation lookup, optionally behind a read access check.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using System.Transactions;

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class ApplicationFilterService : IApplicationFilterService
{
    private readonly IDimensionFilterService _dimensionFilterService;
    private readonly IApplicationFilterRepository _applicationFilterRepository;
    private readonly IAccessCheckerFacade _accessChecker;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public ApplicationFilterService(IDimensionFilterService dimensionFilterService,
        IApplicationFilterRepository applicationFilterRepository,
        IAccessCheckerFacade accessCheckerFacade,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        // Only the trace logger is null-checked here; the other dependencies are stored as given.
        ArgumentNullException.ThrowIfNull(traceLogger);

        _dimensionFilterService = dimensionFilterService;
        _applicationFilterRepository = applicationFilterRepository;
        _accessChecker = accessCheckerFacade;
        _traceLogger = traceLogger;
    }

    #region IApplicationFilterService methods

    /// <summary>
    /// Returns Error only when a create or update reports StatusOperation.Exception; a NotFound
    /// from the update step does not stop the loop.
    /// </summary>
    public async Task<IOperationResult> SaveAppliedApplicationFiltersAsync(List<FilterGroupServiceModel> appliedFilters,
        int applicationId, CancellationToken cToken = default)
    {
        List<ApplicationFilterRepositoryModel> persistedFilters;

        using (_traceLogger.DeriveTraceEventsLogScope("Load existing application filters"))
        {
            persistedFilters = await _applicationFilterRepository.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
            {
                ApplicationId = new() { Equal = applicationId }
            },
            cToken);
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Persist application filters"))
        {
            // Async flow lets the repository calls after each await join this scope; returning
            // before Complete disposes it uncompleted, rolling back every write made so far.
            using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            // With no relations yet, every applied filter is created and nothing needs matching or
            // deleting.
            if (persistedFilters.Count == 0)
            {
                var result = await CreateApplicationFiltersAsync(appliedFilters, applicationId, cToken);

                if (result.Status == StatusOperation.Exception)
                {
                    return OperationResult.Error(result.Exception);
                }
            }
            else
            {
                List<DimensionFilterRepositoryModel> dimensionFilters;

                using (_traceLogger.DeriveTraceEventsLogScope("Load existing application dimension filters"))
                {
                    // Only dimension filters already linked to this application are loaded, so
                    // matching and deletion never touch other applications' filters.
                    dimensionFilters = await _dimensionFilterService.GetAllWhereAsync(new DimensionFiltersRepositoryModelFilter
                    {
                        FilterId = new() { ContainsIn = persistedFilters.Select(s => s.FilterId).ToArray() }
                    },
                    cToken);
                }

                // This list serves as a to-do set: matched ids are removed as they are updated,
                // and whatever remains afterwards is deleted. Example: persisted [10, 20, 30] and
                // applied fields 20 and 40 give an update for 20, a create for 40, and deletes for
                // 10 and 30.
                var persistedIds = dimensionFilters.Select(s => s.DataSetFieldId).ToList();

                using (_traceLogger.DeriveTraceEventsLogScope("Update application filters"))
                {
                    foreach (var group in appliedFilters)
                    {
                        foreach (var filter in group.FilterList)
                        {
                            // Find returns 0, the default for int, when no element matches, so a
                            // DataSetFieldId of 0 is always treated as new and created.
                            var existingId = persistedIds.Find(f => f == filter.DimensionFilter.DataSetFieldId);
                            if (existingId == 0)
                            {
                                var result = await CreateApplicationFiltersAsync(filter, applicationId, cToken);

                                if (result.Status == StatusOperation.Exception)
                                {
                                    return OperationResult.Error(result.Exception);
                                }

                                // A newly created filter has no entry in persistedIds, so there is
                                // nothing to remove.
                                continue;
                            }

                            var updateResult = await UpdateUserFilterAsync(filter, applicationId, cToken);
                            if (updateResult.Status == StatusOperation.Exception)
                            {
                                return OperationResult.Error(updateResult.Exception);
                            }

                            // Remove drops only the first occurrence, so duplicate DataSetFieldIds
                            // among persisted filters need one matching applied filter each to
                            // escape deletion.
                            persistedIds.Remove(existingId);
                        }
                    }
                }

                using (_traceLogger.DeriveTraceEventsLogScope("Delete removed application filters"))
                {
                    foreach (var id in persistedIds)
                    {
                        // The delete works on the dimension filter's own Id, so the DataSetFieldId
                        // is mapped back to the first loaded filter that has it.
                        var applicationFilter = dimensionFilters.Find(f => f.DataSetFieldId == id);
                        if (applicationFilter is null)
                        {
                            continue;
                        }

                        await DeleteApplicationFiltersAsync(applicationFilter.Id, cToken);
                    }
                }
            }

            // Reached only when every create and update avoided the Exception status; this commits
            // all writes together.
            transaction.Complete();
        }

        return OperationResult.Success();
    }

    private Task<OperationResult> CreateApplicationFiltersAsync(FilterServiceModel filter, int applicationId,
        CancellationToken cToken = default)
    {
        // Wraps one filter into a single-item group list so both create paths share the code
        // below.
        return CreateApplicationFiltersAsync([new FilterGroupServiceModel([filter])], applicationId, cToken);
    }

    /// <summary>
    /// Returns Success whenever both steps finish; exceptions from the calls propagate to the
    /// caller instead of becoming an Error result.
    /// </summary>
    private async Task<OperationResult> CreateApplicationFiltersAsync(List<FilterGroupServiceModel> filters, int applicationId,
        CancellationToken cToken)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Create application dimension filters"))
        {
            // Dimension filters are created before the relations, because each relation below
            // reads DimensionFilter.Id from the same filter objects after this call.
            await _dimensionFilterService.CreateFiltersAsync(filters, cToken);
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Create application filter relations"))
        {
            foreach (var filter in filters.SelectMany(s => s.FilterList))
            {
                await _applicationFilterRepository.CreateAsync(new ApplicationFilterRepositoryModel
                {
                    FilterId = filter.DimensionFilter.Id,
                    ApplicationId = applicationId
                },
                cToken);
            }
        }

        return OperationResult.Success();
    }

    private async Task<OperationResult> UpdateUserFilterAsync(FilterServiceModel filter, int applicationId,
        CancellationToken cToken)
    {
        // An Id of 0 means the caller did not supply the stored filter's id, so it is resolved
        // through the relation matching this application and DataSetFieldId.
        if (filter.DimensionFilter.Id == 0)
        {
            List<ApplicationFilterRepositoryModel> relations;

            using (_traceLogger.DeriveTraceEventsLogScope("Load application filter relation"))
            {
                relations = await _applicationFilterRepository.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
                {
                    ApplicationId = new PropertyFilter<int> { Equal = applicationId },
                    DataSetFieldId = new PropertyFilter<int> { Equal = filter.DimensionFilter.DataSetFieldId }
                },
                cToken);
            }

            // Only the first matching relation is used if several share the field.
            var relation = relations.FirstOrDefault();
            if (relation is null)
            {
                // Returning before the update leaves the stored filter unchanged.
                return OperationResult.NotFound();
            }

            // Writes the resolved id back onto the caller's filter object, so the change is
            // visible to the caller after this returns.
            filter.DimensionFilter.Id = relation.FilterId;
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Update application dimension filter"))
        {
            await _dimensionFilterService.UpdateFiltersAsync(filter, cToken);
        }


        return OperationResult.Success();
    }

    /// <summary>
    /// Deletes the dimension filter by its own id; the relation row is not touched here.
    /// </summary>
    public Task DeleteApplicationFiltersAsync(int filterId, CancellationToken cToken = default)
    {
        return _dimensionFilterService.DeleteFilterAsync(filterId, cToken);
    }

    public Task DeleteRangeWhereAsync(DimensionFiltersRepositoryModelFilter filter, CancellationToken cToken = default)
    {
        return _dimensionFilterService.DeleteRangeWhereAsync(filter, cToken);
    }

    /// <summary>
    /// Passes straight to the relation repository, with no access check.
    /// </summary>
    public Task<ApplicationFilterRepositoryModel> UpdateApplicationFiltersAsync(int id, ApplicationFilterRepositoryModel entity,
        CancellationToken cToken = default)
    {
        return _applicationFilterRepository.UpdateAsync(id, entity, cToken);
    }

    public Task<List<ApplicationFilterRepositoryModel>> GetAllWhereAsync(ApplicationFilterRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        return _applicationFilterRepository.GetAllWhereAsync(filter, cToken);
    }

    public async Task<OperationResult<List<FilterGroupServiceModel>>> GetAppFiltersWithAccessCheckAsync(int appId, CancellationToken cToken = default)
    {
        // Reads are allowed only when the caller has Read permission on the Application entity
        // with this id.
        if (!await _accessChecker.CheckAsync<Application, int>(appId, AllowOperationType.Read, cToken))
        {
            return OperationResult.AccessDenied();
        }

        return await GetApplicationFiltersAsync(appId, cToken);
    }

    public async Task<OperationResult<List<FilterGroupServiceModel>>> GetApplicationFiltersAsync(int appId, CancellationToken cToken = default)
    {
        var applicationFilters = await _applicationFilterRepository.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
        {
            ApplicationId = new() { Equal = appId }
        },
        cToken);
        
        // An application with no relations yields NotFound rather than an empty successful list.
        if (applicationFilters.Count == 0)
        {
            return OperationResult.NotFound<List<FilterGroupServiceModel>>();
        }

        // The dimension filter service builds the filter groups from the linked filter ids.
        return OperationResult.Success(await _dimensionFilterService.GetFilterAsync(applicationFilters.Select(s => s.FilterId)
            .ToArray(),
            cToken));
    }

    #endregion
}
