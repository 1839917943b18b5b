/*
 * Builds the model description of one application and lists the data sets that could replace the
 * ones it uses. GetApplicationModelAsync loads the application, prepares the shared application
 * data container and checks the current user's access. It then loads the linked data sets, derives
 * the DWH and query-builder flags, and assembles an ApplicationModel, with each stage in its own
 * trace scope. GetDataSetsForReplaceAsync maps optional paging and filter requests, resolves the
 * application's direction ids, and hands the filtering to the data set filter mapper. It then
 * marks which results already belong to the application.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Model;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.DTOs.ValidationTemplateDTOs;
using ZaldeTec.Infrastructure.Caching.Interfaces;
using ZaldeTec.Repositories;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Model;
using ZaldeTec.Services.Interfaces.Models;
using ZaldeTec.Services.Interfaces.Notifications;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.Interfaces.Validations;
using ZaldeTec.Settings.Settings;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Filters;
using ZaldeTec.ViewModels.Model;

namespace ZaldeTec.Services
{
    public sealed partial class ModelService
    {
        public async Task<IOperationResult<ApplicationModel>> GetApplicationModelAsync(int applicationId, CancellationToken cToken = default)
        {
            Application? application;
            string? currentUserId;
            ApplicationDataSet[] dataSets;
            // These flags stay null when there are no data sets and no section access, so the
            // model reports them as unknown rather than false.
            bool? isDwh = null;
            int? dataSourceId = null;
            bool? canUsedNewQueryBuilder = null;

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load application model context"))
            {
                application = await _db.Applications
                    .AsNoTracking()
                    .Include(x => x.Directory)
                    .FirstOrDefaultAsync(x => x.Id == applicationId, cToken);

                if (application == null)
                {
                    return OperationResult.NotFound<ApplicationModel>(new Exception(_localizer["ApplicationIsNotFound"]));
                }

                // The container is initialized only once the application is known to exist, and
                // before the access check and the model-building helpers run.
                await _applicationDataContainer.InitializeAsync(applicationId, cToken);
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Check model access"))
            {
                currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
                if (!await IsModelAccessibleAsync(application, currentUserId, cToken))
                {
                    return OperationResult.AccessDenied<ApplicationModel>();
                }
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Load model datasets"))
            {
                dataSets = await _db.ApplicationDataSets
                    .Where(ads => ads.ApplicationId == applicationId)
                    .Include(ads => ads.DataSet).ThenInclude(ds => ds.Fields)
                    .Include(ads => ads.DataSet).ThenInclude(ds => ds.Parameters)
                    .Include(ads => ads.DataSet).ThenInclude(ds => ds.DataSource)
                    .AsNoTracking()
                    .ToArrayAsync(cToken);

                var sectionAccessResult = await _sectionAccessTablesService.GetAsync(applicationId, cToken);
                if (sectionAccessResult.IsSuccess)
                {
                    // Section access makes the model DWH and allows the new query builder up
                    // front. Because isDwh is then non-null, the ??= below keeps it, and the else
                    // branch recomputes the builder flag. For example, section access plus two
                    // data sets, one with IsDirect true, gives isDwh true and
                    // canUsedNewQueryBuilder false.
                    isDwh = canUsedNewQueryBuilder = true;
                }

                if (dataSets.Length > 0)
                {
                    // Without section access, the model counts as DWH if any linked data set is a
                    // DataSetDwh.
                    isDwh ??= dataSets.Any(x => x.DataSet is DataSetDwh);
                    if (isDwh is false)
                    {
                        try
                        {
                            // Only the first data set's source id is reported. An exception from
                            // this access is returned as an Error result instead of being thrown.
                            dataSourceId = dataSets[0].DataSet.DataSourceId;
                        }
                        catch (Exception ex)
                        {
                            return OperationResult.Error<ApplicationModel>(ex);
                        }
                    }
                    else
                    {
                        // IsDirect is nullable, so both null and false count as not direct. The
                        // flag is true only when no data set is marked direct.
                        canUsedNewQueryBuilder = dataSets.All(x => x.DataSet.IsDirect is not true);
                    }
                }
            }

            using (_traceEventsLogger.DeriveTraceEventsLogScope("Build application model"))
            {
                // The helper calls are awaited one after another in initializer order, each
                // receiving the same data sets, application and user id.
                var model = new ApplicationModel
                {
                    AccessModifiers = await GetAccessModifiersAsync(dataSets, application, currentUserId, cToken),
                    Tables = await GetApplicationModelTablesAsync(dataSets, application, currentUserId, cToken),
                    IsDwh = isDwh,
                    DataSourceId = dataSourceId,
                    UsedNewQueryBuilder = application.UsedNewQueryBuilder,
                    AllDataSetsIsNotDirect = canUsedNewQueryBuilder,
                    RelationshipType = await _definableRelationshipTypeInModel.DetermineRelationshipTypeUsedInModelAsync(applicationId, cToken)
                };

                return OperationResult.Success(model);
            }
        }

        /// <summary>
        /// The whole body sits in a try, so any exception, including one from the mapper or the
        /// count query, comes back as an Error result.
        /// </summary>
        public async Task<IOperationResult<PagedList<DataSetForReplace>>> GetDataSetsForReplaceAsync(ParamsForGettingDataSetsForReplace paramsForGettingDataSets, CancellationToken cToken = default)
        {
            try
            {
                IQueryPaging? paging = null;
                IQuerySearchFilter? filter = null;

                // A missing paging or filter request stays null and is passed on as null, leaving
                // those defaults to the mapper service.
                if (paramsForGettingDataSets.PagingRequest != null)
                {
                    paging = _paginationMapper.Map(paramsForGettingDataSets.PagingRequest);
                }

                if (paramsForGettingDataSets.FilterRequest != null)
                {
                    filter = _filterParser.Parse(paramsForGettingDataSets.FilterRequest);
                }

                var application = await _db.Applications.SingleOrDefaultAsync(a => a.Id == paramsForGettingDataSets.ApplicationId, cToken);

                if (application == null)
                {
                    return OperationResult.NotFound<PagedList<DataSetForReplace>>();
                }

                var applicationDirectionsIds = await GetApplicationDirectionsIdsAsync(application.Id, cToken);

                // A null set of direction ids is taken as no access, while an empty set still
                // proceeds.
                if (applicationDirectionsIds == null)
                {
                    return OperationResult.AccessDenied<PagedList<DataSetForReplace>>();
                }

                var sectionAccessResult = await _sectionAccessTablesService.GetAsync(paramsForGettingDataSets.ApplicationId, cToken);
                // The section access Value is passed whether or not the lookup succeeded.
                var dataSetForReplaceResult = await _dataSetFilterMapperService.GetDataSetsFilteredAsync(filter, paging, sectionAccessResult.Value, applicationDirectionsIds, paramsForGettingDataSets.ApplicationId, cToken);

                SetLocalizationToDataSets(dataSetForReplaceResult.Value.Items);

                // The total is counted on the query held in the mapper result, separately from the
                // returned items. It is used only to build the paging info.
                var count = await dataSetForReplaceResult.Value.Query.LongCountAsync(cToken);
                var pagedList = new PagedList<DataSetForReplace>
                {
                    Items = dataSetForReplaceResult.Value.Items.Select(dataSetForReplace =>
                        dataSetForReplace with
                        {
                            IsCurrent = dataSetForReplaceResult.Value.IdsDataSetsCurrentApplication?.Contains(dataSetForReplace.Id)
                        }
                    ).ToList(),
                    PagingInfo = _paginationMapper.CreateInfo(paging, count)
                };

                return OperationResult.Success(pagedList);
            }
            catch (Exception e)
            {
                return OperationResult.Error<PagedList<DataSetForReplace>>(e);
            }
        }
    }
}
