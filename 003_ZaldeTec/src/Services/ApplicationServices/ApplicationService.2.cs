/*
 * Copies an application and its dependent data for a target user, using Entity Framework Core with
 * AutoMapper and Clone() copies. The source is read without tracking, its data sets, sources and
 * dashboards are filled in by LoadRelatedDataAsync, and CreateBaseDuplicateAsync places a clone in
 * the target user's personal directory. DuplicateNestedDataAsync then copies the nested objects in
 * a fixed order, and FinalizeDuplicationAsync saves, raises create notifications and writes audit
 * records. The steps share the _db context: new entities stay pending until one of several
 * SaveChangesAsync calls, and the id-mapping dictionaries built in earlier steps are read by later
 * ones.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.ETL.Helpers;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Infrastructure.SQLHelpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.UserAuth;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// Сервис для работы с приложениями
/// </summary>
public sealed partial class ApplicationService : IApplicationService
{
    /// <summary>
    /// Получение источника копии
    /// </summary>
    /// <param name="applicationId">Требуемый id</param>
    private Task<Application> GetSourceApplicationAsync(Guid applicationId) =>
        _db.Applications
           .AsNoTracking()
           .Include(d => d.Directory)
           .FirstOrDefaultAsync(x => x.ExternalId == applicationId);

    /// <summary>
    /// Логирования ошибки, отстутствии приложения
    /// </summary>
    /// <param name="applicationId">id приложения</param>
    private Task LogApplicationNotFoundAsync(Guid applicationId) =>
        _auditService.AddEventAuditRecordAsync(LoggableAction.ApplicationDuplicate, "application", null, applicationId, "Failed", "Application is not found");

    /// <summary>
    /// Подгрузка информации для копирования
    /// </summary>
    /// <param name="sourceApplication">Источник копии</param>
    /// <param name="isAdminApi">Признак что запрос от Api</param>
    private async Task LoadRelatedDataAsync(Application sourceApplication, bool isAdminApi)
    {
        // Unlike the source application, these link rows are tracked. Each data set's parameters,
        // fields and data source are then loaded explicitly, one query per navigation per data
        // set, because CloneCalendarAsync later reads Fields and Parameters of the calendar data
        // sets.
        var applicationDataSets = await _db.ApplicationDataSets
                                           .Include(x => x.DataSet)
                                           .Where(x => x.ApplicationId == sourceApplication.Id)
                                           .ToListAsync();
        foreach (var appDataSet in applicationDataSets)
        {
            await _db.Entry(appDataSet.DataSet).Collection(x=>x.Parameters).LoadAsync();
            await _db.Entry(appDataSet.DataSet).Collection(x=>x.Fields).LoadAsync();
            await _db.Entry(appDataSet.DataSet).Reference(x=>x.DataSource).LoadAsync();
        }

        // The navigation collections on the untracked source are replaced with freshly loaded
        // lists, so the later steps see exactly this data.
        sourceApplication.ApplicationDataSets = applicationDataSets;
        sourceApplication.ApplicationDataSources = await GetApplicationDataAsync<ApplicationDataSource>(x => x.ApplicationId == sourceApplication.Id);
        // Dashboards come with their Items. Outside the admin API, the list is replaced by the
        // result of an access check for Read, made for the source application's owner rather than
        // for the requesting user.
        sourceApplication.Dashboards = await GetApplicationDataAsync<Dashboard>(x => x.ApplicationId == sourceApplication.Id,d => d.Items);
        if (!isAdminApi)
            sourceApplication.Dashboards = await _resourceService.GetAccessOperationsResourcesAsync(sourceApplication.OwnerId, ResourceType.Dashboard, sourceApplication.Dashboards, ZaldeTecOperations.Read);
    }

    /// <summary>
    /// Создание копии приложения по основным параметрам
    /// </summary>
    /// <param name="sourceApplication">Источник копии</param>
    /// <param name="model">Модель копии</param>
    /// <param name="userId">Id пользоватлея</param>
    /// <returns>Копия приложинеия</returns>
    private async Task<OperationResult<Application>> CreateBaseDuplicateAsync(Application sourceApplication, DuplicatingApplicationViewModel model, string userId)
    {
        // The target is the personal directory of model.UserId, not of the userId parameter. Its
        // Applications are loaded so that the copy's name can be chosen against the names already
        // in that directory.
        var directory =
            await GetApplicationElementAsync<Directory>(x => x.OwnerId == model.UserId && x.DirectoryType == DirectoryType.Personal,
                d => d.Applications);
        // A missing directory or one with Id 0 yields NotFound, and nothing is cloned.
        if (directory == null || directory.Id == 0)
        {
            return OperationResult.NotFound<Application>(null);
        }
        // The clone starts from the source's values, and then its owner, name and directory are
        // overwritten to point at the target user.
        var duplicated = sourceApplication.Clone();
        duplicated.OwnerId = model.UserId;
        duplicated.Name = NamingHelper.GetNameToCopyPreview(duplicated.Name, directory.Applications.Select(app => app.Name).ToArray());
        duplicated.DirectoryId = directory.Id;
        duplicated.Directory = directory;
        // The Application is converted implicitly to the OperationResult<Application> return type.
        return duplicated;
    }

    /// <summary>
    /// Дублирования фильтров внутри приложения
    /// </summary>
    /// <param name="source">Источник копии</param>
    /// <param name="duplicate">Копия</param>
    private async Task<Dictionary<int,FilterBookmark>> DuplicateBookmarksAsync(Application source, Application duplicate)
    {
        // Only shared bookmarks that belong to no dashboard are copied. The map is keyed by
        // original bookmark Id. The clones are only added to the context here, so they have no
        // database Ids until the next save.
        var bookmarks = await GetApplicationDataAsync<FilterBookmark>(w => w.ApplicationId == source.Id && w.DashboardId == null && w.Type == DirectoryType.Shared);
        var bookmarkMapping = new Dictionary<int, FilterBookmark>();
        bookmarks.ForEach(x => CloneBookmarks(x, duplicate, bookmarkMapping));
        return bookmarkMapping;
    }

    /// <summary>
    /// Дублирование выражений
    /// </summary>
    /// <param name="source">Источник копии</param>
    private async Task<Dictionary<int, (Expression, bool)>> DuplicateExpressionsAsync(Application source)
    {
        // Nothing is cloned here. Each expression is paired with whether a resource record exists
        // for its ExternalId, and that flag is passed to the shared and user expression steps.
        var expressions = await GetApplicationDataAsync<Expression>(x => x.ApplicationId == source.Id);
        return expressions.ToDictionary(expression => expression.Id,
            expression => (expression, _resourceService.IsResourceExist(ResourceType.Expression, expression.ExternalId)));
    }

    /// <summary>
    /// Дублирование вложенных объектов в приложении
    /// </summary>
    /// <param name="isAdminApi">Признак запроса от Api</param>
    /// <param name="model">Модель копии</param>
    /// <param name="userId">Id пользователя</param>
    /// <param name="duplicatedApplication">Копия приложения</param>
    /// <param name="sourceApplication">Источник копии</param>
    /// <param name="expressionsPublicMapping">Соответствий выражений</param>
    /// <param name="newCalendarFields">Новые поля календаря</param>
    /// <param name="origIdToNewBookmarkMap">Соответствия фильтров</param>
    /// <param name="cToken">Токе отмены</param>
    private async Task DuplicateNestedDataAsync(bool isAdminApi,DuplicatingApplicationViewModel model,
        string userId, Application duplicatedApplication,
        Application sourceApplication, Dictionary<int, (Expression,bool)> expressionsPublicMapping,
        Dictionary<int, DataSetField> newCalendarFields, Dictionary<int, FilterBookmark> origIdToNewBookmarkMap, CancellationToken cToken = default)
    {
        // DuplicateDataSetsUsersAsync runs first, and its map from original data set Id to
        // duplicate data set drives DuplicateDataSetsAsync.
        await DuplicateDataSetsAsync(userId, model, duplicatedApplication, await DuplicateDataSetsUsersAsync(duplicatedApplication, model.UserId, sourceApplication.Directory.OwnerId));
        
        await DuplicateSourcesAsync(sourceApplication, duplicatedApplication);
        
        // DuplicateUserSourcesAsync fills this map and DuplicateUserExpressions reads it, so the
        // user sources must be copied before the expressions.
        var userSharersMap = new Dictionary<int, Sourcer>();
        await DuplicateUserSourcesAsync(sourceApplication, duplicatedApplication, userSharersMap, isAdminApi);
        
        var origSharedExpressionIdToNewIdMap = DuplicateSharedExpressions(expressionsPublicMapping, model, duplicatedApplication);
        var origUserExpressionIdToNewIdMap = DuplicateUserExpressions(expressionsPublicMapping, model, duplicatedApplication, userSharersMap);

        await DuplicateApplicationThemeAsync(sourceApplication.Id, duplicatedApplication.ExternalId, cToken);

        Guid sourceApplicationId = sourceApplication.ExternalId;
        // Only calendar-type data sets are cloned here, and the result replaces the duplicate's
        // ApplicationDataSets. This call also fills newCalendarFields, which
        // DuplicateApplicationElementsAsync reads further down, so the order must stay.
        duplicatedApplication.ApplicationDataSets = await CloneCalendarAsync(model.UserId, duplicatedApplication.Id, sourceApplication.ApplicationDataSets.Where(x => x.DataSet.Type == EtlTableType.Calendar).ToList(), newCalendarFields);

        var origIdToNewUserBookmarksMap = await DuplicateBookmarksAndUsersBookmarksAsync(sourceApplication, duplicatedApplication, model.UserId, sourceApplication.OwnerId,isAdminApi);

        var origIdToNewDashboardMap = await DuplicateDashboardsAndUsersDashboardAsync(sourceApplication, duplicatedApplication, model.UserId);

        // Relationships and filters are copied only when the source has data sources. isAdminApi
        // is passed as isSourcesDuplicate, so API requests copy only restrictions.
        if(sourceApplication.ApplicationDataSources.Any())
            await DuplicateApplicationElementsAsync(duplicatedApplication, newCalendarFields, sourceApplicationId, isAdminApi);

        var origIdToNewImageSettingsMap = await DuplicateDashboardItemImageSettingsAsync(sourceApplication, duplicatedApplication);

        var origIdToNewButtonSettingsMap = await DuplicateDashboardItemButtonSettingsAsync(sourceApplication, duplicatedApplication);

        // Runs after the dashboard, image-settings and button-settings maps exist, because the
        // actions in dashboard items are rewritten through all of them.
        await ReplaceDashboardItemActionsAsync(origIdToNewBookmarkMap, origIdToNewDashboardMap, origIdToNewImageSettingsMap, origIdToNewButtonSettingsMap, cToken);
        
        var origIdToNewDashboardItemButtonActionsMap = await DuplicateDashboardItemButtonActionsAsync(origIdToNewBookmarkMap, origIdToNewDashboardMap, origIdToNewImageSettingsMap, origIdToNewButtonSettingsMap, cToken);

        await DuplicateTilesAsync(await GetApplicationDataAsync<ApplicationTextTile>(
            t => t.ApplicationId == sourceApplication.Id), duplicatedApplication);
        // Text tiles are copied in full. Button tiles are copied only when shared, or when
        // personal and owned by userId.
        await DuplicateTilesAsync(await GetApplicationDataAsync<ApplicationButtonTile>(t =>
            t.ApplicationId == sourceApplication.Id && (t.Type == DirectoryType.Shared ||
                t.Owner == userId && t.Type == DirectoryType.Personal)), duplicatedApplication);

        await DuplicateApplicationUserSettingsAsync(sourceApplication, duplicatedApplication, isAdminApi, userId);

        // The runtime types of the source's data-source links, plus LinkedApplication, are copied
        // generically. Types that do not implement IApplicationRelated are skipped inside
        // DuplicateElements.
        await DuplicateElements(duplicatedApplication,
            sourceApplication.ApplicationDataSources.Select(x => x.GetType()).Concat(new[] { typeof(LinkedApplication) }).ToArray());

        await DuplicateExportSettingsAsync(sourceApplication, duplicatedApplication);
    }

    /// <summary>
    /// Дублирование датасетов
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="model">Модель копии</param>
    /// <param name="duplicatedApplication">Копия приложения</param>
    /// <param name="duplicatedDatasets">Соответствия исходных наборов и их дубликатов</param>
    private async Task DuplicateDataSetsAsync(string userId, DuplicatingApplicationViewModel model, Application duplicatedApplication, IReadOnlyDictionary<int, DataSet> duplicatedDatasets)
    {
        // model is always required. The other arguments are checked only when data sets are to be
        // duplicated. SaveChangesAsync at the end runs in both cases and also flushes changes that
        // earlier steps left pending.
        ArgumentNullException.ThrowIfNull(model);
        if (model.DuplicateDataSets)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(userId);
            ArgumentNullException.ThrowIfNull(duplicatedApplication);
            ArgumentNullException.ThrowIfNull(duplicatedDatasets);

            // Calendar duplicates are left out because CloneCalendarAsync copies them.
            var dataSetIds = duplicatedDatasets
                             .Where(kvp => kvp.Value.Type != EtlTableType.Calendar)
                             .Select(kvp => kvp.Key);
            // The principal is loaded once and used for the admin check inside the loop.
            var user = await _usersService.GetClaimsPrincipalByUserIdAsync(userId);
            foreach (var dataSetId in dataSetIds)
            {
                if (!duplicatedDatasets.TryGetValue(dataSetId, out var duplicateDataset))
                {
                    throw new KeyNotFoundException($"Нет дубликата набора. {nameof(dataSetId)}: {dataSetId}");
                }
                // A data set is skipped unless the user is an admin, holds Update on the
                // duplicated application, or can reach its directory as personal. The inputs do
                // not change between iterations, yet the check is repeated for each data set.
                if (!user.IsAdmin() &&
                    !await _resourceService.IsResourceAccessible(userId, ResourceType.Application, duplicatedApplication.Id.ToString(),
                        ZaldeTecOperations.Update) &&
                    !duplicatedApplication.Directory.IsAccessibleAsPersonal(userId))
                {
                    continue;
                }

                // If the duplicate is already linked to the new application, no replacement is
                // done.
                if (await _db.ApplicationDataSets.AnyAsync(w =>
                                                               w.ApplicationId == duplicatedApplication.Id &&
                                                               w.DataSetId == duplicateDataset.Id))
                {
                    continue;
                }

                // The original data set is loaded with its fields. FirstAsync throws if the Id no
                // longer exists.
                var dataSet = await _db.DataSets.Include(dataSet => dataSet.Fields)
                                       .FirstAsync(dataSet => dataSet.Id == dataSetId);

                var replacer = _dataSetReplacerFactory.CrateDataSetReplacer(duplicatedApplication, dataSet, duplicateDataset,
                                                                            userId);
                // Any exception from ReplaceDataSetAsync is discarded, and the loop goes on with
                // the next data set.
                try
                {
                    await replacer.ReplaceDataSetAsync();
                }
                catch
                {
                }
            }
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Завершение дублирования: вызов событий
    /// </summary>
    /// <param name="source">Источник копии</param>
    /// <param name="duplicate">Копия приложения</param>
    private async Task FinalizeDuplicationAsync(Application source, Application duplicate)
    {
        // Pending changes are saved before any notification is raised.
        await _db.SaveChangesAsync();
        await _resourceMediator.Notify(duplicate, ChangeType.Create);

        // Each dashboard currently held in the duplicate's Dashboards collection gets its own
        // create notification.
        foreach (var dashboard in duplicate.Dashboards)
            await _resourceMediator.Notify(dashboard, ChangeType.Create);

        // Two records are written: a duplication record under the source's name and id, and an add
        // record under the copy's, which names the source.
        await _auditService.AddEventAuditRecordAsync(LoggableAction.ApplicationDuplicate, "application", source.Name, source.ExternalId, "Success");
        await _auditService.AddEventAuditRecordAsync(LoggableAction.DomainAdd, "application", duplicate.Name, duplicate.ExternalId, "Success", $"Duplicated from: {source.Name} (ID: {source.ExternalId})");
    }

    /// <summary>
    /// Дублирование фильтра
    /// </summary>
    /// <param name="filterBookmark">Фильтр</param>
    /// <param name="app">Приложение</param>
    /// <param name="bookMarks">Словарь старых и новых соответствий</param>
    private void CloneBookmarks(FilterBookmark filterBookmark, Application app, Dictionary<int, FilterBookmark> bookMarks)
    {
        // The clone is attached through the Application navigation, so its foreign key is set on
        // save. Add throws if the same original Id appears twice in the map.
        var clone = filterBookmark.Clone();
        clone.Application = app;
        _db.Add(clone);
        bookMarks.Add(filterBookmark.Id, clone);
    }

    /// <summary>
    /// Дублирование темы
    /// </summary>
    /// <param name="sourceAppId">Внутренний id источника дублирования</param>
    /// <param name="applicationId">Внешний id копии</param>
    /// <param name="cToken">Токен отмены</param>
    private async Task DuplicateApplicationThemeAsync(int sourceAppId, Guid applicationId, CancellationToken cToken = default)
    {
        // The source's settings are looked up by internal Id, while the copy's are written by
        // external Id. With no settings on the source, nothing is written.
        var theme = await _applicationViewSettingsService.GetByApplicationIdAsync(sourceAppId, cToken);
        if (theme == null)
        {
            return;
        }

        await _applicationViewSettingsService.CreateOrUpdateAsync(applicationId, theme.SelectedThemeId, cToken);
    }

    /// <summary>
    /// Обновление фильтра
    /// </summary>
    /// <param name="bookmark">Фильтр</param>
    /// <param name="app">Приложение</param>
    /// <param name="dashboard">Дашборд</param>
    private static void UpdateBookmarks(FilterBookmark bookmark, Application app, Dashboard dashboard)
    {
        // DashboardId is set to 0 and the bookmark is added to the dashboard's collection, so the
        // link to the dashboard comes from the navigation.
        bookmark.Application = app;
        bookmark.DashboardId = 0;
        dashboard.FilterBookmarks.Add(bookmark);
    }

    /// <summary>
    /// Клонирования календаря
    /// </summary>
    /// <param name="userId">Id пользователя</param>
    /// <param name="applicationId">Id приложения</param>
    /// <param name="calendars">Календарь в приложении</param>
    /// <param name="newFieldIds">Новые поля календаря</param>
    /// <returns>Склонированный календарь</returns>
    private async Task<List<ApplicationDataSet>> CloneCalendarAsync(string userId, int applicationId, List<ApplicationDataSet> calendars, Dictionary<int, DataSetField> newFieldIds)
    {
        // Each calendar gets a new data set, its fields and parameters, and a new link row. The
        // data set is saved right away, before the resource notification and before the warehouse
        // table name is built from it.
        var result = new List<ApplicationDataSet>();
        foreach (var calendar in calendars)
        {
            var dataSet = _mapper.Map<DataSet>(calendar.DataSet);
            // Leading digits of the name become the new application Id. For example, "15_Calendar"
            // with applicationId 42 becomes "42_Calendar". A name with no leading digits stays
            // unchanged.
            dataSet.Name = Regex.Replace(calendar.DataSet.Name, @"^\d+", $"{applicationId}");
            dataSet.CreateDate = DateTime.UtcNow;
            dataSet.OwnerId = userId;
            _db.DataSets.Add(dataSet);
            await _db.SaveChangesAsync();
            await _resourceMediator.Notify(dataSet, ChangeType.Create);

            // This link row is not added to the context here. It reaches the database through the
            // list returned to the caller.
            var duplicatedCalendar = _mapper.Map<ApplicationDataSet>(calendar);

            var dupFields = new List<DataSetField>();
            foreach (var field in calendar.DataSet.Fields)
            {
                var fieldCopy = _mapper.Map<DataSetField>(field);
                fieldCopy.DataSet = dataSet;
                dupFields.Add(fieldCopy);
                // The map goes from original field Id to the new field entity. Add throws if the
                // map already holds that Id.
                newFieldIds.Add(field.Id, fieldCopy);
            }

            var dupParameters = new List<DataSetParameter>();
            foreach (var parameter in calendar.DataSet.Parameters.Select(parameter => _mapper.Map<DataSetParameter>(parameter)))
            {
                parameter.DataSet = dataSet;
                dupParameters.Add(parameter);
            }

            // Копируем данные из DWH если нужно
            if (_dwhService.UseDwh(dataSet))
            {
                // The physical table is copied inside the schema of the source data set, from the
                // source name to the new name. The new data set's base query then replaces its
                // QueryString parameter. Single throws unless exactly one parameter has that name.
                var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(calendar.DataSet);
                var databaseName = await _dwhSchemasProvider.GetEtlTableStorageSchemaNameAsync(calendar.DataSet.Id);
                var source = DwhTableNameHelper.GetEtlTableName(calendar.DataSet);
                var destination = DwhTableNameHelper.GetEtlTableName(dataSet);
                await dataWarehouseHandler.DuplicateTableAsync(databaseName, source, destination, true);

                var baseQuery = dataWarehouseHandler.ConstructDataWarehouseBaseQuery(databaseName, dataSet);
                dupParameters.Single(p => p.Name == "QueryString").Value = baseQuery.ToString();
            }

            // The parameters are assigned after the warehouse step, so the rewritten QueryString
            // is part of the saved collection.
            dataSet.Parameters = dupParameters;
            dataSet.Fields = dupFields;
            duplicatedCalendar.DataSet = dataSet;
            result.Add(duplicatedCalendar);
        }

        return result;
    }

    /// <summary>
    /// Замена экшенов дашбордного элемента в соответствии с их идентификацией
    /// </summary>
    /// <param name="origIdToNewBookmarkMap">Соответствия фильтров</param>
    /// <param name="origIdToNewDashboardMap">Соответствия дашбордов</param>
    /// <param name="origIdToNewImageSettingsMap">Соответствия дашбордов их вложенных элементов(изображение в подпапке)</param>
    /// <param name="origIdToNewButtonSettingsMap">Соответствия кнопок</param>
    /// <param name="cToken">Токен отмены</param>
    private async Task ReplaceDashboardItemActionsAsync(
        Dictionary<int, FilterBookmark> origIdToNewBookmarkMap,
        Dictionary<int, Dashboard> origIdToNewDashboardMap,
        Dictionary<int, DashboardItemImageViewSettings> origIdToNewImageSettingsMap,
        Dictionary<int, DashboardItemButtonViewSettings> origIdToNewButtonSettingsMap,
        CancellationToken cToken)
    {
        // Items JSON is parsed once per new dashboard. The three action rewrites change that same
        // list in place, and it is then serialized back into Items.
        foreach (var newDashboard in origIdToNewDashboardMap.Values)
        {
            var duplicatedItemsList = newDashboard.Items.JsonConvertToList();
            await DuplicateActionConfigAsync(origIdToNewBookmarkMap, origIdToNewDashboardMap, duplicatedItemsList, cToken);

            await DuplicateDashboardItemImageSettingsActionConfigAsync(origIdToNewDashboardMap, origIdToNewImageSettingsMap, duplicatedItemsList, cToken);
            await DuplicateDashboardItemButtonSettingsActionConfigAsync(origIdToNewDashboardMap, origIdToNewButtonSettingsMap, duplicatedItemsList, cToken);

            newDashboard.Items = duplicatedItemsList.ToJson();
        }
    }

    /// <summary>
    /// Дублируем прочие зависимости приложения
    /// </summary>
    /// <param name="app">Приложение</param>
    /// <param name="newFieldIds">Новые поля</param>
    /// <param name="sourceApplicationId">Идентификатор источника копии</param>
    /// <param name="isSourcesDuplicate">Признаке что это копия источника</param>
    private async Task DuplicateApplicationElementsAsync(Application app, Dictionary<int, DataSetField> newFieldIds, Guid sourceApplicationId,
                                                         bool isSourcesDuplicate)
    {
        // For example, when isSourcesDuplicate is true only Restriction rows are copied. When it
        // is false, UserFilter rows are copied too. DuplicateElements copies from the application
        // named by app.OriginalExternalId, not from sourceApplicationId.
        var types = isSourcesDuplicate
                        ? new[] { typeof(Restriction) }
                        : new[] { typeof(UserFilter), typeof(Restriction) };
        await DuplicateElements(app, types);

        // Relationships are read untracked from the source's internal Id, and each one is cloned
        // before it is attached to the copy.
        var appInternalId = await _appRepo.GetAppInternalIdAsync(sourceApplicationId);
        var list = (
                       await _db.ModelRelationshipsBase
                                .AsNoTracking()
                                .Where(x => x.ApplicationId == appInternalId)
                                .ToListAsync())
                   .Select(model => model.Clone())
                   .ToList();
        foreach (ModelRelationshipBase item in list)
        {
            // Only fields that were cloned with calendars are remapped. For example, a
            // relationship whose LeftFieldId is 7, where field 7 belonged to a cloned calendar,
            // gets the new field entity as LeftField. Fields not in the map keep their original
            // Ids.
            if (newFieldIds.Count > 0)
            {
                if (newFieldIds.TryGetValue(item.LeftFieldId, out var leftDataSetField))
                {
                    item.LeftField = leftDataSetField;
                }

                if (newFieldIds.TryGetValue(item.RightFieldId, out var rightDataSetField))
                {
                    item.RightField = rightDataSetField;
                }
            }

            // The clones are linked to the copy through the navigation and are saved together with
            // the restrictions and filters still pending from DuplicateElements.
            item.Application = app;
            _db.Add(item);
        }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Дублирование элемнетов
    /// </summary>
    /// <param name="app">Приложение</param>
    /// <param name="types">Типы дублируемых сущностей</param>
    private async Task DuplicateElements(Application app, Type[] types)
    {
        foreach (var type in types)
        {
            // Only entity types implementing IApplicationRelated are copied. This also makes the
            // cast on the DbSet below valid.
            if (!type.GetInterfaces().Contains(typeof(IApplicationRelated)))
            {
                continue;
            }

            var dbSet = _db.Set(type) as IQueryable<IApplicationRelated>;
            // Without an OriginalExternalId, or when it matches no application, nothing is copied
            // for the type. Nothing is saved in this method, so the clones wait for the next
            // SaveChangesAsync.
            if (! app.OriginalExternalId.HasValue)
            {
                continue;
            }

            var originalInternalId = await _appRepo.GetAppInternalIdOrNullAsync(app.OriginalExternalId.Value);
            if (originalInternalId == null)
            {
                continue;
            }

            var list = (
                           await dbSet
                                .AsNoTracking()
                                .Where(x => x.ApplicationId == originalInternalId.Value)
                                .ToListAsync())
                       .Select(model => model.Clone())
                       .ToList();
            foreach (IApplicationRelated item in list)
            {
                item.Application = app;
                _db.Add(item);
            }
        }
    }

    /// <summary>
    /// Получение идентификаторов запрошенных приложений, которых нет в базе
    /// </summary>
    /// <param name="requestedAppIds">Запрошенные идентификаторы</param>
    /// <returns>Идентификаторы несуществующих приложений</returns>
    private async Task<Guid[]> GetNonExistentAppIdsAsync(Guid[] requestedAppIds)
    {
        // Existing ids are found in one query. The ids are then filtered in memory, keeping order
        // and repeats. For example, [A, B, B] where only A exists returns [B, B], and an empty
        // input returns an empty array.
        var matchedAppIds = await _db.Applications
                                     .AsNoTracking()
                                     .Where(a => requestedAppIds.Contains(a.ExternalId))
                                     .Select(a => a.ExternalId)
                                     .ToListAsync();
        return requestedAppIds.Where(id => !matchedAppIds.Contains(id)).ToArray();
    }
}
