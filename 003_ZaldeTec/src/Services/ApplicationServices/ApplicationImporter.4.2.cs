/*
 * Imports exported applications into the database and builds a preview of such an import.
 * ImportPreviewAsync picks an application from the export and matches the datasets its dashboards
 * use against stored datasets by name. It then marks which matches can be reused and returns a
 * preview model. ImportApplicationAsync works inside one transaction, with automatic change
 * detection off and a longer command timeout. It relinks data sources and datasets, creates
 * missing users, user groups and security roles, and imports application-level row security rules.
 * It then trims dashboard bookmarks to the chosen ones, remaps data source ids, adds each
 * application and writes audit records after commit. Old export ids are turned into new database
 * ids through the mapping dictionaries held in an ImportDataCollections instance, and a static
 * helper rewrites dataset names inside formula text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Dtos;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.EnumsLocalization;
using ZaldeTec.Core.Interfaces.SerializationServices;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DatabaseContext.EtlTables;
using ZaldeTec.Formulas;
using ZaldeTec.Formulas.Helpers.EtlTables;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.Models.EtlTables;
using ZaldeTec.NotificationService;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Formulas.Factories.Interfaces;
using ZaldeTec.Services.Identity.Accounts.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.ModelDecoratorServices.Interfaces;
using ZaldeTec.Services.SerializationServices;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Identity;
using ZaldeTec.Core.ConfigManager;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Services.Helpers;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using Color = System.Drawing.Color;
using EtlTableType = ZaldeTec.Core.Enums.EtlTableType;
using FilterBookmark = ZaldeTec.Models.FilterBookmark;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationImporter
{
    #region Applications import-export
    /// <summary>
    /// Converts each exported bookmark view into an entity through its Import method and the
    /// mapper, then stamps the owner, application and optional dashboard on it. The result is keyed
    /// by the view's export Id, so callers can map old bookmark ids to the new entities. Two views
    /// with the same Id make Dictionary.Add throw ArgumentException. The entities are not added to
    /// the context here.
    /// </summary>
    private Dictionary<int, FilterBookmark> CreateNewBookmarks(
        IEnumerable<FilterBookmarkExportView> bookmarksViews, string ownerId, int appId, int? dashboardId)
    {
        var filterBookmarks = new Dictionary<int, FilterBookmark>();
        foreach (var bookmarkView in bookmarksViews)
        {
            var dbBookmark = bookmarkView.Import(_mapper);
            dbBookmark.OwnerId = ownerId;
            dbBookmark.ApplicationId = appId;
            dbBookmark.DashboardId = dashboardId;
            filterBookmarks.Add(bookmarkView.Id, dbBookmark);
        }

        return filterBookmarks;
    }

    /// <summary>
    /// Finds an existing reference in the target application whose expression has the same title
    /// and the same IsVariable flag. It returns that reference's id, or null when none matches.
    /// When several match, only the first one returned by the query counts.
    /// </summary>
    private async Task<int?> CheckDuplicateExpressionAsync(ExpressionApplicationReferenceExportView expressionReference, int appId, CancellationToken cToken)
    {
        var result = await _db.ExpressionApplicationReferences
            .Include(p => p.Expression)
            .FirstOrDefaultAsync(x =>
                    x.Expression!.Title == expressionReference.Expression.Title &&
                    x.IsVariable == expressionReference.IsVariable &&
                    x.ApplicationId == appId,
                cToken);
        return result?.Id;
    }

    /// <summary>
    /// Runs two passes: group rules (no UserId) first, then user rules. A rule with a DataSourceId
    /// becomes a DataSourceRlsRule; otherwise a rule with a DataSetId becomes a DataSetRlsRule. All
    /// old ids are translated through the mapping dictionaries in data. In the group pass, a
    /// dataset rule whose dataset has no mapping is skipped. The user pass has no such check.
    /// </summary>
    private async Task ImportSecurityRulesAsync(List<SecurityRuleExportView> securityRuleExportViews,
        ImportDataCollections data)
    {
        // Deferred query, enumerated once by the loop below.
        var groupRules = securityRuleExportViews.Where(x => x.UserId == null);
        foreach (var rule in groupRules)
        {
            // Can be null when the rule has no mapped application; dataset rules store 0 in that
            // case because their ApplicationRuleId takes ?? 0.
            var newApplicationId = GetNewIdFromDictionary(rule.ApplicationId, data.OldAppIdToNew);
            if (rule.DataSourceId != null)
                _db.DataSourceRlsRules.Add(new DataSourceRlsRule()
                {
                    DataSourceId = (int)GetNewIdFromDictionary(rule.DataSourceId, data.OldDataSourceIdToNew),
                    SecurityRuleGroupType = rule.SecurityRuleGroupType,
                    GroupId = GetNewStringIdFromDictionary(rule.GroupId, data.OldUserGroupIdToNew),
                    FormulaText = rule.FormulaText,
                    ApplicationRuleId = newApplicationId,
                });
            else if (rule.DataSetId != null && TryGetNewIdFromDictionary(rule.DataSetId, data.OldDataSetIdToNew, out var newDataSetId))
                _db.DataSetRlsRules.Add(new DataSetRlsRule()
                {
                    DataSetId = (int)newDataSetId,
                    ApplicationRuleId = newApplicationId ?? 0,
                    SecurityRuleGroupType = rule.SecurityRuleGroupType,
                    GroupId = GetNewStringIdFromDictionary(rule.GroupId, data.OldUserGroupIdToNew),
                    FormulaText = rule.FormulaText,
                });
        }

        // For user rules the user id is used as the group key and translated through
        // OldUserGroupIdToNew.
        var userRules = securityRuleExportViews.Where(x => x.UserId != null);
        // Saves the group rules before the user-rule pass starts. The user rules added below are
        // only staged in the context and are written by a later SaveChanges.
        await _db.SaveChangesAsync();
        foreach (var rule in userRules)
        {
            var newApplicationId = GetNewIdFromDictionary(rule.ApplicationId, data.OldAppIdToNew);
            if (rule.DataSourceId != null)
                _db.DataSourceRlsRules.Add(new DataSourceRlsRule()
                {
                    DataSourceId = (int)GetNewIdFromDictionary(rule.DataSourceId, data.OldDataSourceIdToNew),
                    SecurityRuleGroupType = rule.SecurityRuleGroupType,
                    GroupId = GetNewStringIdFromDictionary(rule.UserId, data.OldUserGroupIdToNew),
                    FormulaText = rule.FormulaText,
                    ApplicationRuleId = newApplicationId,
                });
            else if (rule.DataSetId != null)
                _db.DataSetRlsRules.Add(new DataSetRlsRule()
                {
                    DataSetId = (int)GetNewIdFromDictionary(rule.DataSetId, data.OldDataSetIdToNew),
                    SecurityRuleGroupType = rule.SecurityRuleGroupType,
                    GroupId = GetNewStringIdFromDictionary(rule.UserId, data.OldUserGroupIdToNew),
                    FormulaText = rule.FormulaText,
                    ApplicationRuleId = newApplicationId ?? 0,
                });
        }
    }

    /// <summary>
    /// Writes one security audit record for the imported applications every time. Separate records
    /// for data sources and datasets are added only when their new-id lists are not empty. Names
    /// and ids are joined with ", ", so names ["Sales", "HR"] become "Sales, HR".
    /// </summary>
    private async Task LogImportOperationAsync(ImportDataCollections dataCollection, bool needDataSourceExport)
    {
        var parameters = new List<ChangedParameterRecord>
        {
            new ChangedParameterRecord{ParameterName = "ApplicationNames", Value = string.Join(", ", dataCollection.NewApplicationNames)},
            new ChangedParameterRecord{ParameterName = "NeedDataSourceExport", Value = needDataSourceExport.ToString()}
        };
        await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.Application_Imported, ImportanceLevel.Low,
            "Application", string.Join(", ", dataCollection.NewApplicationNames),
            string.Join(", ", dataCollection.NewApplicationIds),
            parameters, resultName: "Success",
            resultNote: "Applications was imported");

        // Skipped when no data source was created by this import.
        if (dataCollection.NewDataSourceIds.Count > 0)
        {
            var parameters2 = new List<ChangedParameterRecord>
            {
                new ChangedParameterRecord{ParameterName = "DataSourceNames", Value = string.Join(", ", dataCollection.NewDataSourceNames)},
            };
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSource_Imported, ImportanceLevel.Low,
                "DataSource", string.Join(", ", dataCollection.NewDataSourceNames),
                string.Join(", ", dataCollection.NewDataSourceIds),
                parameters2, resultName: "Success",
                resultNote: "Data connections was imported");
        }

        // Skipped when no dataset was created by this import.
        if (dataCollection.NewDataSetIds.Count > 0)
        {
            var parameters3 = new List<ChangedParameterRecord>
            {
                new ChangedParameterRecord{ParameterName = "DataSetNames", Value = string.Join(", ", dataCollection.NewDataSetNames)},
            };
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSet_Imported, ImportanceLevel.Low,
                "DataSet", string.Join(", ", dataCollection.NewDataSetNames),
                string.Join(", ", dataCollection.NewDataSetIds),
                parameters3, resultName: "Success",
                resultNote: "Datasets was imported");
        }
        // Closes the logger's import entry only after every audit record has been awaited.
        _logger.EndAppImport();
    }

    #endregion

    /// <summary>
    /// Builds a preview for one application of the export. It reads the datasets used by that
    /// application's dashboards, looks up stored datasets with the same names, and decides for each
    /// one whether the existing dataset can be reused.
    /// </summary>
    public async Task<IOperationResult<ApplicationImportPreviewResponseModel>> ImportPreviewAsync(
        string fileName,
        ApplicationsExportViewModel applicationsExportView,
        CancellationToken cToken)
    {
        var appImport = applicationsExportView.Applications.ToList();
        var appIds = appImport.Select(s => s.DirectoryId).ToArray();
        // For stored applications whose ExternalId appears among the exported DirectoryIds,
        // collects one value per application. That value is the ExternalId in the None and Dev
        // environments, and otherwise the title for the configured language. An unknown
        // environment throws InvalidOperationException. The membership tests below compare these
        // values with DirectoryId.
        var directoryApplicationNames = _db.Applications.Where(w => appIds.Contains(w.ExternalId)).Select(x =>
            ConfigHelper.WorkEnvironment switch
            {
                WorkEnvironment.None or WorkEnvironment.Dev => x.ExternalId,
                WorkEnvironment.Kaz => x.TitleKz,
                WorkEnvironment.Rus => x.TitleRu,
                WorkEnvironment.Eng => x.TitleEn,
                _ => throw new InvalidOperationException(
                    $"Unknown work environment: {ConfigHelper.WorkEnvironment}"),
            }).ToHashSet();
        // Export ids of the applications whose DirectoryId is not in the collected set.
        var appWithNoNameIds = appImport.Where(x => !directoryApplicationNames.Contains(x.DirectoryId))
            .Select(x => x.Id)
            .ToList();
        // Picks the first exported application whose DirectoryId is not in the set; the preview
        // covers only this one application.
        var appId = appImport
            .FirstOrDefault(x => !directoryApplicationNames.Contains(x.DirectoryId))
            ?.Id ?? appWithNoNameIds[0];
        // A missing view throws a plain Exception rather than returning a failed result.
        var appExportView = applicationsExportView.FindApplicationView(appId);
        if (appExportView == null)
        {
            throw new Exception($"Failed to to select application view by appId = {appId}");
        }

        // Flattens dashboards, then widgets, then drill states, then data sources, so every data
        // source used by any widget state is visited.
        var dataSources = appExportView.DashboardViews?.SelectMany(x => x.ItemViews)
            .SelectMany(s => s.DrillStates)
            .SelectMany(s => s.DataSources).ToList();
        // Names of all non-Internal dataset views across those data sources; the list may contain
        // the same name more than once.
        var datasetsByName = dataSources!.SelectMany(ds =>
                ds.DataSetViews.Select(dataSet => new { dataSource = ds, dataSet }))
            .Where(d => d.dataSet.Type != EtlTableType.Internal)
            .Select(s => s.dataSet.Name).ToArray();

        // Fails the preview when no stored dataset has any of these names; a default message is
        // used if the result carries none.
        var getDataSetsResult = await GetDataSetsByNamesAsync(datasetsByName, cToken);
        if (getDataSetsResult.IsFail)
        {
            return OperationResult.Fail<ApplicationImportPreviewResponseModel>(
                getDataSetsResult.ErrorMessage ?? "Fail to load datasets");
        }

        // Keeps the data sources whose own Name appears among the collected dataset names.
        var datasource = dataSources.Where(w => datasetsByName.Contains(w.Name)).ToList();
        // One DTO per kept data source, built from the name-keyed dictionary, the data source view
        // and its first dataset view. Indexing [0] requires at least one dataset view.
        var existingDataSource = datasource.Select(d =>
            new ImportPreviewDataSetDto(getDataSetsResult.Value, d, d.DataSetViews[0])).ToList();

        // Only entries that found a stored dataset can be marked valid.
        var existDataSet = existingDataSource.Where(e => e.ExistDataSet != null).ToList();
        // A stored dataset that is not direct is always reusable. For example, an exported direct
        // dataset that matches a stored non-direct one is marked valid here.
        existDataSet.Where(ds => !ds.ExistDataSet.IsDirect).ToList().ForEach(x => x.IsValidExistingDataSet = true);
        // A stored direct dataset is reusable only when it belongs to the data source whose id
        // equals the exported data source Id; an exported Id of 4 therefore needs a stored
        // DataSourceId of 4.
        existDataSet.Where(ds => ds.ExistDataSet.IsDirect
                                 && ds.ExistDataSet.DataSourceId == ds.DataSouceExportView.Id)
            .ToList().ForEach(x => x.IsValidExistingDataSet = true);

        // Also marks entries where both the exported and the stored dataset are non-direct.
        existDataSet.Where(ds => !ds.DataSetExportView.IsDirect
                                 && (ds.ExistDataSet is { IsDirect: false })).ToList()
            .ForEach(x => x.IsValidExistingDataSet = true);

        // Turns the DTOs and the chosen application into the response model.
        return GenerateImportPreviewResult(existingDataSource, appExportView, fileName);
    }

    /// <summary>
    /// Loads the datasets, with their Source, whose Name is in the given array. An empty result is
    /// a failure with no message, which leaves the caller to supply one. Two stored datasets with
    /// the same name make ToDictionary throw ArgumentException.
    /// </summary>
    private async Task<IOperationResult<Dictionary<string, DataSet>>> GetDataSetsByNamesAsync(string[] names,
        CancellationToken cToken = default)
    {
        var query = _db.DataSets.Include(d => d.Source).Where(d => names.Contains(d.Name));
        var dataSets = await query.ToListAsync(cToken);
        if (dataSets.Count == 0)
            return OperationResult.Fail<Dictionary<string, DataSet>>();
        return OperationResult.Success(dataSets.ToDictionary(d => d.Name, d => d));
    }

    /// <summary>
    /// Builds one preview row per DTO. The row always carries the exported dataset and data source
    /// ids and names. The matched dataset's id and name are filled only when the entry is valid.
    /// The last flag is true only when the entry is valid and the direct flags agree. The element
    /// order of the deconstruction comes from ImportPreviewDataSetDto.
    /// </summary>
    private IOperationResult<ApplicationImportPreviewResponseModel> GenerateImportPreviewResult(
        IList<ImportPreviewDataSetDto> existingDataSet,
        ApplicationExportView applicationExport,
        string fileName)
    {
        var dataSetsView = new List<ApplicationImportPreviewDatasetModel>();

        foreach (var dataSetDto in existingDataSet)
        {
            var (dsNew, dsEx, dsExView) = dataSetDto;
            var isValid = dataSetDto.IsValidExistingDataSet;
            dataSetsView.Add(new ApplicationImportPreviewDatasetModel(dsExView.Id, dsExView.Name, dsExView.IsDirect,
                dsEx.Id, dsEx.Name, isValid ? dsNew?.Id : null,
                isValid ? dsNew?.Name : null, isValid && dsNew?.IsDirect == dsExView.IsDirect));
        }

        // The header reports the application name, whether a description is present and whether an
        // icon is set, alongside the dataset rows and the file name.
        return OperationResult.Success(new ApplicationImportPreviewResponseModel(applicationExport.Name,
            !string.IsNullOrEmpty(applicationExport.Description),
            applicationExport.Icon != null,
            new ApplicationImportPreviewData(dataSetsView, fileName))
        );
    }

    #region ImportApplications

    /// <summary>
    /// Imports the applications the user checked, all in one transaction. It filters the export,
    /// updates links between data sources and datasets, creates missing creators, groups and roles,
    /// and imports application rules. It then trims bookmarks and adds each application, saving
    /// once per application. On any exception the transaction is rolled back and the exception is
    /// rethrown. The timeout and change-detection settings are restored in every case.
    /// </summary>
    public async Task<IOperationResult> ImportApplicationAsync(ApplicationImportRequestModel importModel,
        ApplicationsExportViewModel applicationsExportView, CancellationToken cToken = default)
    {
        var appImport = applicationsExportView.Applications.ToList();
        // Fails before any database work when nothing was checked.
        if (importModel.CheckedApplication.Count == 0)
        {
            return OperationResult.Fail("Data is empty");
        }

        var appIds = appImport.Select(s => s.DirectoryId).ToArray();
        // Uses the same environment-dependent name selection as the preview, with Distinct applied
        // before building the set.
        var directoryApplicationNames = _db.Applications.Where(w => appIds.Contains(w.ExternalId)).Select(x =>
            ConfigHelper.WorkEnvironment switch
            {
                WorkEnvironment.None or WorkEnvironment.Dev => x.ExternalId,
                WorkEnvironment.Kaz => x.TitleKz,
                WorkEnvironment.Rus => x.TitleRu,
                WorkEnvironment.Eng => x.TitleEn,
                _ => throw new InvalidOperationException(
                    $"Unknown work environment: {ConfigHelper.WorkEnvironment}"),
            }).Distinct().ToHashSet();
        var importModelVm = importModel.CheckedApplication.ToList();
        // Filtering runs only when at least one exported application already has a stored
        // counterpart.
        if (directoryApplicationNames.Count > 0)
        {
            // Entries whose check changed and whose application ended up unchecked. Their ids are
            // compared as strings against DirectoryId.ToString() below.
            var duppIds = importModelVm.Where(w => w.CheckChenged && !w.IsChekedApp)
                .Select(x => x.ExportAppId.ToString())
                .ToList();
            // Export ids of the applications the user left checked.
            var ids = importModel.CheckedApplication.Where(x => x.IsChekedApp).Select(x => x.ExportAppId).ToArray();
            // Ids of exported applications to drop: those matched by the unchecked list, plus
            // every disabled one.
            var dubbApp = applicationsExportView.Applications.Where(w => duppIds.Contains(w.DirectoryId.ToString()) ||
                                                                         !w.Enabled)
                .Select(app => app.Id).ToList();
            // Narrows the import list to the checked applications, matched by export Id.
            appImport = applicationsExportView.Applications
                .Where(w => appIds.Contains(w.DirectoryId) && ids.Contains(w.Id))
                .ToList();
            // Removes the dropped applications from the export only when some, but not all, are
            // dropped. With 3 applications and 1 disabled, 2 remain. When all 3 would be dropped,
            // the list is left unchanged.
            if (dubbApp.Count > 0 && dubbApp.Count != applicationsExportView.Applications.Count)
            {
                applicationsExportView.Applications = applicationsExportView.Applications
                    .Where(w => !dubbApp.Contains(w.Id))
                    .ToList();
            }
        }

        var dataSources = applicationsExportView.DataSources;
        // Raises the command timeout to 240 seconds and turns off automatic change detection for
        // the bulk work; the finally block restores 30 and true.
        _db.Database.SetCommandTimeout(240);
        _db.ChangeTracker.AutoDetectChangesEnabled = false;

        try
        {
            // The non-null ExternalIds of the exported data sources.
            var dataSourceExternalId =
                applicationsExportView.DataSources.Select(x => x.ExternalId).Where(x => x != null).ToList();
            // Every non-null ExternalId is in the list above, so this keeps just the data sources
            // whose ExternalId is null.
            var existDataSourceExport =
                dataSources.Where(w => !dataSourceExternalId.Contains(w.ExternalId)).ToList();
            var dataSetExternalId =
                dataSources.SelectMany(x => x.DataSetViews.Select(d => d.ExternalId)).Where(x => x != null).ToList();
            // By the same reasoning, counts the dataset views with a null ExternalId that sit
            // under data sources that do have an ExternalId.
            var existDataSetExport = dataSources
                .Where(w => w.ExternalId != null)
                .SelectMany(s => s.DataSetViews)
                .Where(w => !dataSetExternalId.Contains(w.ExternalId))
                .ToList().Count;
            // Collects the creators of the data sources and of their datasets, keeping the first
            // entry for each CreatedById. Datasets are read only from data sources that have a
            // creator.
            var careteByUser = dataSources
                .Where(w => w.CreatedById != null)
                .Select(s =>
                    new
                    {
                        s.CreatedById, 
                        s.CreatedByDisplayName,
                        s.CreatedByEmail 
                    })
                .Concat(dataSources
                    .Where(w => w.CreatedById != null)
                    .SelectMany(s => s.DataSetViews)
                    .Select(s => new
                    {
                        s.CreatedById,
                        s.CreatedByDisplayName,
                        s.CreatedByEmail
                    }))
                .DistinctBy(x => x.CreatedById)
                .ToList();
            // Everything from here until the commit runs on this tracking context and its
            // transaction, so it is committed or rolled back together.
            var context = await _db.GetContextAsync(enableTracking: true);
            await using var transaction = context.Database.BeginTransaction();
            // Stays false in this method and is only passed on to the audit log.
            bool needDataSourceExport = false;
            try
            {
                // Walks the stored mapping entries and attaches stub DataSource and DataSet
                // entities that carry only Id and ExternalId. Update marks the stubs as Modified,
                // so on save every mapped property of them is written.
                foreach (var dir in directoryDictionary)
                {
                    // Stops at the first entry when none of the exported data sources has a null
                    // ExternalId or this entry's ExternalId, and no dataset is missing one.
                    if (!existDataSourceExport.Any(x =>
                            x.ExternalId == null || x.ExternalId == dir.ExportDataSourceId) &&
                        existDataSetExport == 0)
                        break;
                    context.DataSources.Update(new DataSource()
                    {
                        Id = dir.NewDataSourceId,
                        ExternalId = dir.ExportDataSourceId
                    });
                    context.DataSets.Update(new DataSet()
                    {
                        Id = dir.NewDataSetId,
                        ExternalId = dir.ExportSetId
                    });
                }
                // Creates an account for each creator that is not yet in Users. Each one gets the
                // User role, lockout enabled and the current time as registration date. The role
                // lookup runs once per created user, and a missing User role makes the !
                // dereference throw NullReferenceException.
                if (careteByUser.Count > 0)
                {
                    // The inner Users query is evaluated separately for each creator while this
                    // filter runs in memory.
                    var clearUser = careteByUser.Where(w =>
                        !context.Users.Select(s => s.Id).Contains(w.CreatedById)).ToList();
                    if (clearUser.Count > 0)
                    {
                        foreach (var user in clearUser)
                        {
                            var userRoles = await context.AspNetRoles.FirstOrDefaultAsync(w =>
                                w.NormalizedName == Role.User.ToString().ToUpper());
                            var appUser = new ApplicationUser()
                            {
                                Id = user.CreatedById,
                                DisplayName = user.CreatedByDisplayName,
                                Email = user.CreatedByEmail,
                                RegistrationDate = DateTime.Now,
                                LockoutEnabled = true,
                            };
                            context.Users.Add(appUser);
                            context.AspNetUserRoles.Add(new()
                            {
                                UserId = user.CreatedById,
                                RoleId = userRoles!.Id
                            });
                        }
                    }
                }
                // Saves the relinked data sources and the new users before the application loop,
                // so the later lookups by Id and Email can find them.
                await context.SaveChangesAsync();
                foreach (var app in appImport)
                {
                    // Bookmarks the user picked for this application; a null Bookmarks list counts
                    // as empty.
                    var appDashboardBookmarks = importModelVm.Where(w => w.ExportAppId == app.Id)
                        .SelectMany(s => s.Bookmarks ?? []).ToList();
                    // Turns a bare icon file name into an upload path, so "a.png" becomes
                    // "/upload/appIcons/a.png".
                    if (!string.IsNullOrEmpty(app.Icon))
                        app.Icon = $"/upload/appIcons/{app.Icon}";
                    // Distinct ids of the dataset views used anywhere in this application's
                    // dashboards.
                    var appDataSets = app.DashboardViews!.SelectMany(s => s.ItemViews)
                        .SelectMany(s => s.DrillStates)
                        .SelectMany(s => s.DataSources)
                        .SelectMany(s => s.DataSetViews)
                        .Select(d => d.Id)
                        .Distinct()
                        .ToList();
                    // Gathers the security rules of the exported data sources whose Id equals one
                    // of those dataset view ids.
                    var ruleDataSource = appDataSets.SelectMany(s => dataSources.FirstOrDefault(w => w.Id == s)
                        ?.SecurityRules!).ToList();
                    // With rules present, makes sure the application's rule group exists, matching
                    // on ExternalId. A new group is imported from the export, owned by the current
                    // user, and saved at once so its generated Id can be recorded in
                    // rulesUserGroups and dirsIds.
                    if (ruleDataSource.Any())
                    {
                        var curUsersGroup = await context.Groups
                            .FirstOrDefaultAsync(x => x.ExternalId == app.RuleGroupId);
                        if (curUsersGroup == null)
                        {
                            curUsersGroup = app.RuleGroup!.Import(_mapper);
                            curUsersGroup.ExternalId = app.RuleGroupId;
                            curUsersGroup.OwnerId = _db.CurrentUserId;
                            curUsersGroup.Type = DirectoryType.UsersDirectory;
                            context.Groups.Add(curUsersGroup);
                            await context.SaveChangesAsync();
                            rulesUserGroups.Add(curUsersGroup.Id);
                            dirsIds.Add(curUsersGroup.Id);
                        }

                        // From here on RuleGroupId holds the database id, not the export id.
                        app.RuleGroupId = curUsersGroup.Id;
                        // Distinct group ids referenced by the group-based rules.
                        var groups = ruleDataSource.Where(w => w.IsGroup)
                            .Select(s => s.GroupId)
                            .Distinct()
                            .ToList();
                        if (groups.Count > 0)
                        {
                            // For each referenced export group, creates a role when none has that
                            // ExternalId. The role gets a fresh GUID Id, and memberships are added
                            // for its exported users. An existing role is left as it is, and its
                            // members are not synced.
                            var groupsData = applicationsExportView.Groups!.Where(w => groups.Contains(w.Id)).ToList();
                            foreach (var group in groupsData)
                            {
                                var curSecurityGroup =
                                    await context.AspNetRoles.FirstOrDefaultAsync(x => x.ExternalId == group.Id);
                                if (curSecurityGroup == null)
                                {
                                    curSecurityGroup = _mapper.Map<ApplicationRole>(group);
                                    curSecurityGroup.ExternalId = group.Id;
                                    curSecurityGroup.Id = Guid.NewGuid().ToString();
                                    context.AspNetRoles.Add(curSecurityGroup);
                                    foreach (var itUser in group.Users!)
                                    {
                                        // A user missing from the database is mapped from the
                                        // export and added; the membership uses whatever Id the
                                        // mapped user carries.
                                        var user = await context.Users.FirstOrDefaultAsync(x => x.Id == itUser.Id);
                                        if (user != null)
                                        {
                                            context.AspNetUserRoles.Add(new ApplicationUserRole(user.Id,
                                                curSecurityGroup.Id));
                                        }
                                        else
                                        {
                                            user = _mapper.Map<ApplicationUser>(itUser);
                                            context.Users.Add(user);
                                            context.AspNetUserRoles.Add(new ApplicationUserRole(user.Id,
                                                curSecurityGroup.Id));
                                        }
                                    }
                                    // Saves per created role so its Id is stored before it is
                                    // recorded in rulesSecurityGroups.
                                    await context.SaveChangesAsync();
                                    rulesSecurityGroups.Add(curSecurityGroup.Id);
                                }
                            }
                        }
                    }

                    // Non-formula rules scoped to the application entity; these get new rows and
                    // new ids.
                    var applicationRule = ruleDataSource.Where(w => !w.IsFormula && w.Entity == RuleEntity.Application)
                        .ToList();
                    if (applicationRule.Any())
                    {
                        var exportAppRuleToNewKvp = new List<TwoValueTuple<int, int>>();
                        foreach (var rule in applicationRule)
                        {
                            // Group rules are rebound to the role with the matching ExternalId,
                            // and user rules to the user with the same Email. A missing role or
                            // user makes the ! dereference throw NullReferenceException.
                            if (rule.IsGroup)
                            {
                                var curSecurityGroup =
                                    await context.AspNetRoles.FirstOrDefaultAsync(x => x.ExternalId == rule.GroupId);
                                rule.GroupId = curSecurityGroup!.Id;
                            }
                            else
                            {
                                var curUserEmail = await context.AspNetUsers
                                    .FirstOrDefaultAsync(x => x.Email == rule.Email);
                                rule.UserId = curUserEmail!.Id;
                            }

                            // Each imported rule is saved on its own to get its database id. The
                            // old-to-new id pair is recorded for the relations below.
                            var newRuleApplication = rule.Import(_mapper);
                            newRuleApplication.Entity = RuleEntity.Application;
                            context.DataSourceRlsRules.Add(newRuleApplication);
                            await context.SaveChangesAsync();
                            exportAppRuleToNewKvp.Add(new TwoValueTuple<int, int>(rule.Id, newRuleApplication.Id));
                        }

                        // All relations between dataset rules and application rules under this
                        // application's data source security rules.
                        var dataSetRuleWithApprule = app.DashboardViews!.SelectMany(d => d.ItemViews)
                            .SelectMany(d => d.DrillStates)
                            .SelectMany(d => d.DataSources)
                            .SelectMany(x => x.SecurityRules!)
                            .SelectMany(x => x.DataSetSecurityRuleApplicationRuleRelations!).ToList();
                        if (dataSetRuleWithApprule.Count > 0)
                        {
                            var dataSetRuleWithApprule2 = app.DashboardViews!.SelectMany(d => d.ItemViews)
                                .SelectMany(d => d.DrillStates)
                                .SelectMany(d => d.DataSources)
                                .SelectMany(x => x.SecurityRules!);
                            foreach (var item in dataSetRuleWithApprule)
                            {
                                // Keeps DataSetRlsRuleId, falling back to the current value when
                                // no rule matches.
                                item.DataSetRlsRuleId =
                                    dataSetRuleWithApprule2
                                        .FirstOrDefault(x => x.Id == item.DataSetRlsRuleId)?.Id ??
                                    item.DataSetRlsRuleId;

                                // Replaces the export application rule id with the new one, so a
                                // recorded pair (12, 57) turns 12 into 57.
                                item.ApplicationRuleId = exportAppRuleToNewKvp
                                    .FirstOrDefault(x => x.Item1 == item.ApplicationRuleId)
                                    .Item2;
                            }
                        }

                        // The same relation objects, collected again for the RelationId pass.
                        var dataSetRuleWitService = app.DashboardViews!.SelectMany(d => d.ItemViews)
                            .SelectMany(d => d.DrillStates)
                            .SelectMany(d => d.DataSources)
                            .SelectMany(x => x.SecurityRules!)
                            .SelectMany(x => x.DataSetSecurityRuleApplicationRuleRelations!).ToList();
                        // Runs under the same count check as the pass above.
                        if (dataSetRuleWithApprule.Count > 0)
                        {
                            var securityRulesWitService = app.DashboardViews!.SelectMany(d => d.ItemViews)
                                .SelectMany(d => d.DrillStates)
                                .SelectMany(d => d.DataSources)
                                .SelectMany(x => x.SecurityRules!);
                            foreach (var item in dataSetRuleWitService)
                            {
                                // Sets RelationId on each related dataset rule from the matching
                                // security rule, or from DataSetRlsRuleId when none matches.
                                item.DataSetRlsRule!.RelationId = securityRulesWitService
                                    .FirstOrDefault(x => x.Id == item.DataSetRlsRuleId)
                                    ?.RelationId ?? item.DataSetRlsRuleId;
                            }
                        }
                    }

                    // The first checked dashboard among this application's import entries, if any.
                    var adDashboard = importModelVm.Where(w => w.ExportAppId == app.Id)
                        .SelectMany(s => s.Dashboards ?? [])
                        .FirstOrDefault(w => w.IsChekedApp);
                    // Bookmarks were chosen but no dashboard was checked. The import then aborts
                    // unless the names match and either a checked entry with a checked dashboard
                    // exists or the environment is None. The message asks for the application with
                    // that dashboard to be removed.
                    if (appDashboardBookmarks.Any() && adDashboard == null)
                    {
                        var importApp = applicationsExportView.Applications.FirstOrDefault(w => w.Id == app.Id);
                        // Searched only when the exported application has a Directory; otherwise
                        // it stays null.
                        ApplicationDashboardOfPages? ss = null;
                        if (importApp!.Directory != null)
                        {
                            ss = importModelVm!.FirstOrDefault(w =>
                                w.ExportAppId == importApp.Id &&
                                w.IsChekedApp &&
                                w.Dashboards.Any(x => x.IsChekedApp));
                        }

                        if (importApp.Name != app.Name || (ss == null &&
                                                           ConfigHelper.WorkEnvironment != WorkEnvironment.None))
                        {
                            throw new Exception(
                                $"Приложение ID {app.Id} с Дашбородом ID {app.DashboardId} нужно удалить");
                        }
                    }

                    // Checks and trims bookmarks for each dashboard page of the application.
                    if (appDashboardBookmarks.Any())
                    {
                        foreach (var dashboard in app.DashboardOfPages ?? [])
                        {
                            // A dashboard whose id is not listed under the chosen bookmark entries
                            // aborts the import; ids are compared as strings.
                            var dashbordSaveIds = appDashboardBookmarks
                                .SelectMany(x => x.Dashboards).Select(x => x.Id.ToString()).ToList();
                            if (!dashbordSaveIds.Contains(dashboard.Id.ToString()))
                            {
                                throw new Exception(
                                    $" Приложение ID {app.Id} Dashboard {dashboard.Name} {dashboard.Id} с " +
                                    "Bookmark нужно удалить. Или выберите другие Закладки");
                            }

                            // Bookmarks of the checked entries are kept; every other bookmark on
                            // the dashboard is dropped.
                            var bookmarksIdsToSave = appDashboardBookmarks.Where(x => x.IsChekedApp)
                                .SelectMany(x => x.Bookmarks)
                                .Select(it => it.Id)
                                .ToList();
                            // Deferred, so the following queries see the current bookmark list.
                            var bookmarksIdsToDelete = dashboard.FilterBookmarks!
                                .Select(it => it.Id)
                                .Where(it => !bookmarksIdsToSave.Contains(it));
                            // Bookmark ids referenced by widget bookmark actions in every drill
                            // state.
                            var itemsBookmarksIdsToDelete = dashboard.ItemViews!
                                .SelectMany(it => it.DrillStates)
                                .SelectMany(it => it.DashboardItemBookmarkActions!)
                                .Select(it => it.BookmarkId);
                            // Referenced ids that are not in the drop set. If any exist, the
                            // import aborts. For example, actions referencing {5} with a drop set
                            // of {7} throw.
                            var itemsBookmarksIdsToSkip = itemsBookmarksIdsToDelete
                                .Where(it => !bookmarksIdsToDelete.Contains(it));
                            var hasItemsOfBookmarksToDelete = itemsBookmarksIdsToSkip.Any();
                            if (hasItemsOfBookmarksToDelete)
                            {
                                var bookmarkIds = string.Join(", ", itemsBookmarksIdsToSkip);
                                throw new Exception(
                                    $"Атрибуты виджетов дашборда {dashboard.Id} связаны с закладками {bookmarkIds}. " +
                                    $"Невозможно удалить закладки");
                            }

                            // The bookmarks that survive; they are the same objects, so the id
                            // remapping below shows in them.
                            var filterBookmarks = dashboard.FilterBookmarks
                                .Where(it => !bookmarksIdsToDelete.Contains(it.Id))
                                .ToList();

                            // True when widget drill states hold a different number of data
                            // sources than the filter bookmarks do, counted before pruning.
                            var needDeleteDatasources = dashboard.ItemViews!
                                .SelectMany(x => x.DrillStates)
                                .SelectMany(x => x.DataSources).ToList().Count !=
                                              dashboard.FilterBookmarks!.SelectMany(x => x.DataSources!).ToList()
                                                  .Count;

                            // Translates each widget data source's Id through the dataset map and
                            // its DataSourceId through the data source map. The (int) casts
                            // require both lookups to yield a value.
                            foreach (var csd in dashboard.ItemViews!
                                         .SelectMany(dashboardItemViews => dashboardItemViews.DrillStates)
                                         .SelectMany(dashboardItemDrillStateViews => dashboardItemDrillStateViews
                                             .DataSources!))
                            {
                                csd.Id = (int)GetNewIdFromDictionary(csd.Id,
                                    data.OldDataSetIdToNew);
                                csd.DataSourceId = (int)GetNewIdFromDictionary(
                                    csd.DataSourceId, data.OldDataSourceIdToNew);
                            }

                            // Only when the counts differ are bookmark data sources remapped.
                            // dataSetsToSave is evaluated lazily after the loop above, so the
                            // match is made against widget ids that are already translated.
                            if (needDeleteDatasources)
                            {
                                var dataSetsToSave = dashboard.ItemViews!
                                    .SelectMany(x => x.DrillStates)
                                    .SelectMany(x => x.DataSources);

                                foreach (var filterItemDataSource in dashboard.FilterBookmarks!
                                             .SelectMany(it => it.DataSources!)
                                             .Where(i =>
                                                 dataSetsToSave.Any(x =>
                                                     x.Id == i.Id && x.DataSourceId == i.DataSourceId)))
                                {
                                    filterItemDataSource.Id = (int)GetNewIdFromDictionary(
                                        filterItemDataSource.Id, data.OldDataSetIdToNew);
                                    filterItemDataSource.DataSourceId = (int)GetNewIdFromDictionary(
                                        filterItemDataSource.DataSourceId, data.OldDataSourceIdToNew);
                                }
                            }

                            // Replaces the bookmark list with the trimmed one after all remapping
                            // is done.
                            dashboard.FilterBookmarks = filterBookmarks;
                        }
                    }
                    // Audit fields are set only when the entry is in the Added state; all three
                    // timestamps share one DateTime.Now value.
                    if (context.Entry(app).State == EntityState.Added)
                    {
                        var currentDatedetime = DateTime.Now;
                        app.CreatedById = _db.CurrentUserId;
                        app.LastModificationById = _db.CurrentUserId;
                        app.CreateDateTime = currentDatedetime;
                        app.LastModificationDateTime = currentDatedetime;
                        app.LastSessionDateTime = currentDatedetime;
                    }

                    // Adds the application graph and saves it per application, so generated ids
                    // exist before the next application.
                    context.Applications.Add(app);
                    await context.SaveChangesAsync();
                }

                // Logged after the loop but before commit, so a failure in the final save or
                // commit still reaches the catch block.
                _logger.ApplicationImportSucceeded(applicationsExportView.Applications);

                // Final save, then commit of every change made on this context.
                await context.SaveChangesAsync();
                await transaction.CommitAsync();

                // Audit records are written only after a successful commit; the shared
                // appImportInfo is cleared afterwards.
                await LogImportOperationAsync(data, needDataSourceExport);
                appImportInfo.Clear();
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                // Rolls back everything done on the context, logs the failure with the attempted
                // applications, and rethrows the original exception.
                await transaction.RollbackAsync();
                _logger.ApplicationImportFailed(appImport.ToList(), ex);
                throw;
            }
        }
        finally
        {
            // Runs whether the import succeeded or failed, restoring the shared context's defaults
            // for later callers.
            _db.Database.SetCommandTimeout(30);
            _db.ChangeTracker.AutoDetectChangesEnabled = true;
        }
    }
    #endregion

    /// <summary>
    /// Looks up the new id for an old export id; with a map of {3: 41}, 3 returns 41. An id not in
    /// the map throws KeyNotFoundException instead of falling back to a default.
    /// </summary>
    internal static int GetNewIdOrThrow<T>(T oldId, Dictionary<T, int> oldToNewDict)
    {
        if (oldToNewDict.TryGetValue(oldId, out var newId))
        {
            return newId;
        }

        throw new KeyNotFoundException("Import error. New id not found in oldToNewDict.");
    }

    /// <summary>
    /// Returns the formula with one dataset name replaced: item.Key is the old name and item.Value
    /// the new one. A null or empty formula yields an empty string. IsSqlMode decides whether the
    /// regex-based or the tree-based factory builds the replacer. The factories are passed by ref
    /// so the resolver can assign to the caller's variables.
    /// </summary>
    internal static string ReplaceDataSetNameInFormula(KeyValuePair<string, string> item,
        ExpressionExportView expressionReferenceExpression,
        ref INameReplacerInFormulaAbstractFactory nameReplacerByRegexFactory,
        ref INameReplacerInFormulaAbstractFactory nameReplacerByTreeFactory)
    {
        if (expressionReferenceExpression.FormulaText.IsNullOrEmptyString())
        {
            return string.Empty;
        }

        var nameReplacer = NameReplacerInFormulaFactoryHelper
            .ResolveFactoryBySqlMode(expressionReferenceExpression.IsSqlMode, ref nameReplacerByRegexFactory,
                ref nameReplacerByTreeFactory)
            .CreateDataSetNameReplacer(expressionReferenceExpression.FormulaText);
        var oldName = item.Key;
        var newName = item.Value;
        nameReplacer.ReplaceNameInFormula(oldName, newName);
        return nameReplacer.Formula;
    }
}
