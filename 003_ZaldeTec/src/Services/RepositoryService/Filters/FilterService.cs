/*
 * Works out which filter groups apply to a user in an application and returns them as dashboard
 * config items. It also deletes the user, application and bookmark filters tied to dataset fields
 * being removed. GetAppliedFiltersAsync gets groups from GetFiltersForUserAsync, which takes a
 * bookmark's filters when a bookmark id is given, else the user's saved filters, else the
 * application's filters. It then loads the referenced dataset fields and keeps only filters whose
 * field is in a dataset the caller may read and whose dimension is not deleted. Groups left empty
 * are dropped.
 */
using ZaldeTec.Core.Constants;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Extension;
using ZaldeTec.Repositories.Implementation.DataSet;
using ZaldeTec.Repositories.Implementation.Filters;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.ServiceModel;
using System.Security.Claims;

namespace ZaldeTec.Services.RepositoryService.Filters;

public sealed class FilterService : IFilterService
{
    private readonly IFilterBookmarkServices _bookmarkServices;
    private readonly IUserFilterService _userFilterService;
    private readonly IApplicationFilterService _applicationFilterService;
    private readonly IAccessCheckerFacade _accessCheckerFacade;
    /// <summary>
    /// Has the same type as _bookmarkServices but comes from its own constructor argument; in this
    /// class it is used only by RemoveFiltersAsync, while _bookmarkServices only loads a bookmark's
    /// filters.
    /// </summary>
    private readonly IFilterBookmarkServices _filterBookmarkServices;
    private readonly IDataSetFieldRepository _dataSetFieldRepository;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public FilterService(IFilterBookmarkServices bookmarkServices
        , IUserFilterService userFilterService
        , IApplicationFilterService applicationFilterService
        , IAccessCheckerFacade accessCheckerFacade
        , IFilterBookmarkServices filterBookmarkServices
        , IDataSetFieldRepository dataSetFieldRepository
        , ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _bookmarkServices = bookmarkServices;
        _userFilterService = userFilterService;
        _applicationFilterService = applicationFilterService;
        _accessCheckerFacade = accessCheckerFacade;
        _filterBookmarkServices = filterBookmarkServices;
        _dataSetFieldRepository = dataSetFieldRepository;
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// Returns one inner list per group that keeps at least one filter, in the original group
    /// order. A NotFound from the filter lookup becomes NotFound, and an exception from either
    /// lookup becomes Error carrying that exception.
    /// </summary>
    public async Task<OperationResult<List<List<DataConfigItem>>>> GetAppliedFiltersAsync(int applicationId, int filterBookmarkId, string userId, ClaimsPrincipal user, CancellationToken cToken = default)
    {
        // The using declaration disposes the trace scope when the method returns on any path.
        using var traceScope = _traceLogger.DeriveTraceEventsLogScope($"{nameof(FilterService)}.{nameof(GetAppliedFiltersAsync)}");

        var operationGetFilterForUser = await GetFiltersForUserAsync(applicationId, filterBookmarkId, userId, cToken);

        switch (operationGetFilterForUser.Status)
        {
            case StatusOperation.Exception:
                return OperationResult.Error(operationGetFilterForUser.Exception);

            case StatusOperation.NotFound:
                return OperationResult.NotFound();

            default:
                {
                    // Field ids from all groups are flattened with duplicates kept, so one
                    // ContainsIn query fetches every referenced field; groups {3,5} and {3} give
                    // [3,5,3].
                    var filtersDataSetFieldsIds = operationGetFilterForUser.Result
                        .SelectMany(s => s.FilterList)
                        .Select(s => s.DimensionFilter.DataSetFieldId)
                        .ToList();

                    var filters = new List<FilterGroupServiceModel>();

                    {
                        var operationGetDataFields
                            = await _dataSetFieldRepository.GetAllWhereAsync(new DataSetFieldRepositoryFilter()
                            {
                                FieldId = new PropertyFilter<int>() { ContainsIn = filtersDataSetFieldsIds.ToArray() }
                            }, cToken);

                        switch (operationGetDataFields.Status)
                        {
                            case StatusOperation.Exception:
                                return OperationResult.Error(operationGetDataFields.Exception);

                            case StatusOperation.NotFound:
                                // The filters list is still empty here, so a field lookup that
                                // finds nothing yields an empty successful result rather than
                                // NotFound.
                                return filters.MapToDataFilterDataConfigItem();

                            default:
                                {
                                    var dataSetFieldRepositoryModels = operationGetDataFields.Result;

                                    var accessibleDataSetIds
                                        = (await _accessCheckerFacade.GetAccessibleResourcesAsync<DataSet, int>(AllowOperationType.Read))
                                        .Select(ads => ads.Id).ToList();

                                    // Keeps ids of fields whose dataset is readable: fields 3 in
                                    // dataset 10 and 5 in dataset 11, with only 10 readable, give
                                    // [3], so any filter on field 5 is dropped below.
                                    var dataSetFieldIds = dataSetFieldRepositoryModels
                                        .Where(dsf => accessibleDataSetIds.Contains(dsf.DataSetId))
                                        .Select(dsf => dsf.Id).ToArray();

                                    foreach (var fGroup in operationGetFilterForUser.Result)
                                    {
                                        var fList = new List<FilterServiceModel>();

                                        foreach (var filter in fGroup.FilterList)
                                        {
                                            // A filter whose field the repository did not return
                                            // is also missing from dataSetFieldIds and is dropped
                                            // the same way as an unreadable one.
                                            if (dataSetFieldIds.Contains(filter.DimensionFilter.DataSetFieldId) && !filter.DimensionFilter.IsDeleted)
                                            {
                                                fList.Add(filter);
                                            }
                                        }

                                        // Skipping groups with no remaining filter keeps empty
                                        // inner lists out of the mapped result.
                                        if (fList != null && fList.Count > 0)
                                        {
                                            filters.Add(new FilterGroupServiceModel(fList));
                                        }
                                    }

                                    return filters.MapToDataFilterDataConfigItem();
                                }
                        }
                    }
                }
        }
    }

    /// <summary>
    /// An empty array returns at once with no queries; otherwise user, application and bookmark
    /// filters for the given fields are removed in that order, one awaited delete at a time.
    /// </summary>
    public async Task RemoveFiltersAsync(int appId, int[] removedDataSetsFields)
    {
        if (removedDataSetsFields.Length == 0)
            return;

        var userFilters = await _userFilterService.GetAllWhereAsync(new UserFiltersRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int> { Equal = appId },
            DataSetFieldId = new PropertyFilter<int> { ContainsIn = removedDataSetsFields }
        });

        foreach (var userFilter in userFilters)
        {
            // Deletes by FilterId, one call per matching user filter row.
            await _userFilterService.DeleteUserFiltersAsync(userFilter.FilterId);
        }

        var appFilters = await _applicationFilterService.GetAllWhereAsync(new ApplicationFilterRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int> { Equal = appId },
            DataSetFieldId = new PropertyFilter<int> { ContainsIn = removedDataSetsFields }
        });

        foreach (var appFilter in appFilters)
        {
            await _applicationFilterService.DeleteApplicationFiltersAsync(appFilter.FilterId);
        }

        var bookmarkFilters = await _filterBookmarkServices.GetAllWhereAsync(new FilterBookmarksRepositoryFilter
        {
            ApplicationId = new PropertyFilter<int> { Equal = appId },
            DataSetFieldId = new PropertyFilter<int> { ContainsIn = removedDataSetsFields }
        });

        // The bookmark lookup returns an operation result whose Result may be null, in which case
        // no bookmark filter is deleted.
        if (bookmarkFilters.Result != null)
        {
            // Flattens the filter id lists of every matching bookmark and deletes each id through
            // DeleteOnlyFilterAsync.
            foreach (var item in bookmarkFilters.Result.SelectMany(item => item.FilterIdList))
            {
                await _filterBookmarkServices.DeleteOnlyFilterAsync(item);
            }
        }
    }
    /// <summary>
    /// A nonzero bookmark id makes the bookmark the only source, with no fallback to user or
    /// application filters; 0 means no bookmark was chosen.
    /// </summary>
    private async Task<OperationResult<List<FilterGroupServiceModel>>> GetFiltersForUserAsync(int applicationId, int filterBookmarkId, string userId, CancellationToken cToken = default)
    {
        using var traceScope = _traceLogger.DeriveTraceEventsLogScope($"{nameof(FilterService)}.{nameof(GetFiltersForUserAsync)}");

        if (filterBookmarkId != 0)
        {
            var operationBookmark = await _bookmarkServices.GetBookmarkFilterAsync(filterBookmarkId, cToken);

            switch (operationBookmark.Status)
            {
                case StatusOperation.Success:
                    return operationBookmark;
                case StatusOperation.Exception:
                    return OperationResult.Error(operationBookmark.Exception);
                case StatusOperation.NotFound:
                    return OperationResult.NotFound();
                // Any bookmark status besides Success and Exception is reported as NotFound.
                default:
                    return OperationResult.NotFound();
            }
        }

        var operation = await _userFilterService.GetUserFilterAsync(userId, applicationId, cToken);

        switch (operation.Status)
        {
            case StatusOperation.Success:
                return operation;
            case StatusOperation.Exception:
                return OperationResult.Error(operation.Exception);
            case StatusOperation.NotFound:
                // When the user has no saved filters, the application's filters are returned as
                // given, including whatever status that call reports.
                return await _applicationFilterService.GetApplicationFiltersAsync(applicationId, cToken);
        }

        // Reached only when the user filter lookup reports a status other than Success, Exception
        // or NotFound.
        return OperationResult.NotFound();
    }
}
