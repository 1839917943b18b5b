/*
 * Builds application lists, lookups and data set previews for the application service. The
 * directory listing reads applications of one directory, narrows them to those the user may read
 * unless the directory is personal or the user is an admin, fills owner names and then orders the
 * result. Single applications are found by numeric id or by external Guid, with their directory
 * loaded. The admin page list adds creator full names and pages the result in memory. The preview
 * loads a data set, refreshes it first if it is a calendar, and returns its columns and at most
 * ten rows as string maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using ClickHouse.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.Exceptions.Concrete.DataSet;
using ZaldeTec.Infrastructure.Mappers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using Task = System.Threading.Tasks.Task;

namespace ZaldeTec.Services.ApplicationServices
{
    /// <summary>
    /// Сервис для работы с настроенными приложениями и их данными
    /// </summary>
    public sealed partial class ApplicationService : IApplicationService
    {
        //Загружаем список приложений каталога
        public async System.Threading.Tasks.Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectory(
            DirectoryDTO directoryDto,
            DirectoryApplicationsRequest request,
            ClaimsPrincipal user)
        {
            // The search filter is part of the database query, so it runs before access filtering
            // and before the query executes.
            var applications = _db.Applications
                .Where(x => x.DirectoryId == directoryDto.Id)
                .ApplySearchFilter(request, true);

            // Personal directories and admin users skip the access check; everyone else only gets
            // applications they are allowed to read.
            if (!directoryDto.IsPersonal && !user.IsAdmin())
                //Получить только доступные сущности
                applications = await _resourceService.GetAccessibleResources(
                    user,
                    ResourceType.Application,
                    applications,
                    ZaldeTecOperations.Read);
            // No tracking is needed because the entities are only mapped to DTOs.
            var applicationList = await applications.AsNoTracking().ToListAsync()!;

            var applicationDtos = applicationList
                .Select(a => BasicApplicationMapper.MapToApplicationDto(a)!)
                .ToList();

            // Owner ids are passed as they are, including nulls and repeats.
            var userIds = applicationDtos.Select(x => x.OwnerId);
            var usernames = await _usersService.GetUserNamesByIdsDictionary(userIds);

            foreach (var item in applicationDtos)
            {
                // A DTO with no owner keeps a null OwnerName, and so does an owner id that is
                // missing from the returned dictionary.
                if (item.OwnerId is not null)
                    item.OwnerName = usernames.GetValueOrDefault(item.OwnerId);
            }

            // Ordering runs in memory on the mapped DTOs after owner names are set, not in the
            // database query.
            applicationDtos = applicationDtos
                .AsQueryable()
                .ApplyOrdering(request)
                .ToList();

            return OperationResult.Success(applicationDtos);
        }

        //Поиск приложения по id
        public async System.Threading.Tasks.Task<IOperationResult<Application>> GetApplicationById(int applicationId, CancellationToken cToken)
        {
            // The Directory navigation is loaded so callers can read it from the returned entity.
            var application = await _db.Applications.Include(a => a.Directory).AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == applicationId, cToken);

            if (application is null)
                return OperationResult.NotFound<Application>();
            else
                return OperationResult.Success(application);
        }

        //Поиск приложения по external id
        public async System.Threading.Tasks.Task<IOperationResult<Application>> GetApplicationByExternalId(
            Guid applicationId,
            CancellationToken cToken)
        {
            // SingleOrDefaultAsync throws if more than one application has the same ExternalId,
            // unlike the lookup by numeric id.
            var application = await _db.Applications.Include(a => a.Directory).AsNoTracking()
                .SingleOrDefaultAsync(a => a.ExternalId == applicationId, cToken);

            return application is null
                ? OperationResult.NotFound<Application>()
                : OperationResult.Success(application);
        }

        public async System.Threading.Tasks.Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetApplicationAdminPageContext(
            ApplicationPageRequest request,
            CancellationToken cancellationToken)
        {
            // Every application matching the filter is loaded here; paging happens only at the
            // end, in memory.
            var adminPageDtos = await _db.Applications.AsNoTracking()
                .Include(a => a.Directory)
                .ApplySearchFilter(request)
                .Select(a => BasicApplicationMapper.ToAdminPageDto(a))
                .ToListAsync(cancellationToken);

            // Distinct non-null creator ids let all creators be read in one query.
            var userIdsToFetch = adminPageDtos.Where(x => x.CreatedUserId != null)
                                              .Select(x => x.CreatedUserId!)
                                              .Distinct()
                                              .ToList();
            var allUsers = await _db.Users.AsNoTracking()
                                          .Where(x => userIdsToFetch.Contains(x.Id))
                                          .ToListAsync(cancellationToken);
            foreach (var dto in adminPageDtos)
            {
                // A creator that is not found leaves the full name null.
                dto.CreatedUserFullName = allUsers.FirstOrDefault(x => x.Id == dto.CreatedUserId)?.FullName;
            }

            return OperationResult.Success(adminPageDtos.ToPagedList(request));
        }

        //Предпросмотр набора данных
        public async System.Threading.Tasks.Task<IOperationResult<DataSetPreviewResponseModel>> GetDataSetPreview(int dataSetId,
            CancellationToken cToken)
        {
            try
            {
                // A split query loads the data source, fields and parameters in separate SQL
                // queries.
                var dataSet = await _db.DataSets
                    .Include(d => d.DataSource)
                    .Include(d => d.Fields)
                    .Include(d => d.Parameters)
                    .AsSplitQuery()
                    .FirstOrDefaultAsync(ds => ds.Id == dataSetId, cToken);

                if (dataSet is null)
                    return OperationResult.NotFound<DataSetPreviewResponseModel>();

                // Calendar data sets are refreshed before the preview query so the preview reads
                // current data.
                if (dataSet.Type == EtlTableType.Calendar)
                    await _calendarDataSetsService.RefreshCalendarAsync(dataSet.Id, false, cToken);

                var queryData =
                    await _queryDataService.GetModelTablePreviewQueryDataAsync(dataSet, [], [],
                        cancellationToken: cToken);

                List<ColumnPreviewResponseModel> fieldList = [];
                // Each column takes its alias and its data type cast to int.
                fieldList.AddRange(queryData.FieldData.Select(f => new ColumnPreviewResponseModel((int)f.DataType, f.ColumnAlias)));
                var columns = fieldList.ToArray();
                var columnsLength = columns.Length;
                var columnNames = columns.Select(c => c.Column).ToArray();

                var rows = new List<Dictionary<string, string>>();
                // Only the first ten result rows are kept. Values are matched to columns by
                // position, e.g. aliases ["a","b"] with values ["1","2"] give {a:"1", b:"2"}. A
                // repeated alias makes Dictionary.Add throw, which ends in the general catch.
                foreach (var item in queryData.QueryResult.Take(10))
                {
                    var row = new Dictionary<string, string>(columnsLength);
                    for (var i = 0; i < columnsLength; i++)
                    {
                        row.Add(columnNames[i], item.Value[i]);
                    }

                    rows.Add(row);
                }

                return OperationResult.Success(new DataSetPreviewResponseModel(columns, rows));
            }
            catch (ClickHouseServerException ce)
            {
                // A ClickHouse server error is returned as a data set not loaded error, keeping
                // the original exception inside it.
                _logger.LogError(ce, "Ошибка при получении предпросмотра набора данных с Id {Id}", dataSetId);
                return OperationResult.Error<DataSetPreviewResponseModel>(
                    new DataSetIsNotLoadedException(_sharedLocalizer["DataSetIsNotLoadedIntoDataWarehouse"], ce));
            }
            catch (Exception e)
            {
                // Any other exception, including a cancellation, is logged and returned as an
                // error result rather than rethrown.
                _logger.LogError(e, "Ошибка при получении предпросмотра набора данных с Id {Id}", dataSetId);
                return OperationResult.Error<DataSetPreviewResponseModel>(e);
            }
        }
    }
}
