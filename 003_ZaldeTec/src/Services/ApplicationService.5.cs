/*
 * Copies an application into the caller's directory of type 1, along with its data sets, data
 * sources, formulas, readable dashboards and their cards. It first loads the source with its
 * related data and, unless the caller is an admin, checks permissions. The clone gets the caller
 * as owner and a name derived from the names already in that directory. The copy is saved first so
 * it has an Id; calendar data sets, dashboards, the remaining elements and restriction locks are
 * then added in that order, because later steps use that Id and the id maps passed along. A
 * missing source and denied access are audited as failures, success writes two audit records, and
 * any exception becomes an error result.
 */
using AutoMapper;
using FluentValidation;
using FluentValidation.Results;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using ZaldeTec.ApiRequests;
using ZaldeTec.ApiResponses;
using ZaldeTec.Application.Mapping;
using ZaldeTec.Contracts.Attributes;
using ZaldeTec.Core.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.CronExpressions;
using ZaldeTec.DataConnectors;
using ZaldeTec.DataConnectors.BigQuery;
using ZaldeTec.Database;
using ZaldeTec.DataConnectors.Salesforce;
using ZaldeTec.DataProviders;
using ZaldeTec.DataProviders.API;
using ZaldeTec.Formulas;
using ZaldeTec.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Parameters;
using ZaldeTec.Models.Factories;
using ZaldeTec.Models.Import;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.RunJobs;
using ZaldeTec.DatabaseValidations;
using ZaldeTec.Validations.FilterBinding;
using ZaldeTec.Validations.MultiSelectFilter;
using ZaldeTec.Validations.RangedFilter;
using ZaldeTec.Validations.Common;
using ZaldeTec.Validations.DataSetField;
using System.Linq.Expressions;
using QLicense.QLicenseExceptions;
using System.Net.WebSockets;
using ZaldeTec.ResourcesAuth.Models;
using Microsoft.Extensions.Options;
using PuppeteerSharp;
using ZaldeTec.Helpers.CustomConstants;
using ZaldeTec.Helpers.BigQuery;
using System.Transactions;

namespace ZaldeTec.Services
{
    public sealed partial class ApplicationService
    {
        public async Task<OperationResult<Application>> DuplicateAsync(string userId, DuplicateApplicationRequest model, bool isAdmin)
        {
            try
            {
                var applicationId = model.Id;
                Application sourceApplication = await GetApplicationElementAsync<Application>(
                    f => f.Id == applicationId,
                    d => d.Directory);

                // No application was found, so the audit record carries a null name and only the
                // requested id.
                if (sourceApplication == null)
                {
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableAction.Duplicate,
                        "application",
                        null,
                        applicationId,
                        "Failed",
                        "Application is not found");
                    return OperationResult.NotFound<Application>();
                }

                // Admins skip both checks. Other users need both Read and Duplicate on the source,
                // and each failed check is audited as "Access denied" before returning.
                if (!isAdmin)
                {
                    if (!await _resourceService.IsResourceAccessible(
                        userId,
                        ResourceType.Application,
                        sourceApplication.Id.ToString(),
                        ZaldeTecOperations.Read))
                    {
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.Duplicate,
                            "application",
                            sourceApplication.Name,
                            sourceApplication.Id,
                            "Failed",
                            "Access denied");
                        return OperationResult.AccessDenied<Application>();
                    }

                    if (!await _resourceService.IsResourceAccessible(
                        userId,
                        ResourceType.Application,
                        sourceApplication.Id.ToString(),
                        ZaldeTecOperations.Duplicate))
                    {
                        await _auditService.AddEventAuditRecordAsync(
                            LoggableAction.Duplicate,
                            "application",
                            sourceApplication.Name,
                            sourceApplication.Id,
                            "Failed",
                            "Access denied");
                        return OperationResult.AccessDenied<Application>();
                    }
                }

                // Each data set row is loaded with its parameters, fields and data source, so the
                // clone and the later calendar and common data set steps see complete data sets.
                // This costs several extra queries per data set.
                var dataSets = await _db.ApplicationDataSets.Include(x => x.DataSet).Where(x => x.ApplicationId == applicationId).ToListAsync();
                foreach (var dataSet in dataSets)
                {
                    await _db.Entry(dataSet).Reference(x => x.DataSet).LoadAsync();
                    await _db.Entry(dataSet.DataSet).Collection(x => x.Parameters).LoadAsync();
                    await _db.Entry(dataSet.DataSet).Collection(x => x.Fields).LoadAsync();
                    await _db.Entry(dataSet.DataSet).Reference(x => x.DataSource).LoadAsync();
                }
                sourceApplication.ApplicationDataSets = dataSets;

                sourceApplication.ApplicationDataSources =
                    await GetApplicationDataAsync<ApplicationDataSource>(x => x.ApplicationId == applicationId);
                sourceApplication.ApplicationFormulas =
                    await GetApplicationDataAsync<ApplicationFormula>(x => x.ApplicationId == applicationId);
                // Dashboards are loaded with their items because the card cloning below walks
                // those items.
                sourceApplication.Dashboards =
                    await GetApplicationDataAsync<Dashboard>(x => x.ApplicationId == applicationId, d => d.Items);
                // The dashboard list is replaced by only those the caller may read, so dashboards
                // the caller cannot read are never copied.
                sourceApplication.Dashboards =
                    await _resourceService.GetAccessOperationsResourcesAsync(
                    userId,
                    ResourceType.Dashboard,
                    sourceApplication.Dashboards, ZaldeTecOperations.Read);

                // The copy belongs to the caller whatever the source's owner was.
                var duplicatedApplication = sourceApplication.Clone();
                duplicatedApplication.OwnerId = userId;

                var directory = await GetApplicationElementAsync<Directory>(
                    x => x.OwnerId == userId && (int)x.DirectoryType == 1,
                    d => d.Applications);
                // When the caller has no directory of type 1, the method returns NotFound without
                // writing an audit record.
                if (directory.Id == 0)
                {
                    return OperationResult.NotFound<Application>();
                }
                // The new name is derived from the source name and the names of the applications
                // already in the target directory.
                duplicatedApplication.Name = NamingHelper.GetNameToCopyPreview(
                    duplicatedApplication.Name,
                    directory.Applications.Select(app => app.Name).ToArray());
                duplicatedApplication.DirectoryId = directory.Id;
                duplicatedApplication.Directory = directory;

                // Suppress keeps the work below out of any ambient transaction, so each
                // SaveChangesAsync inside commits on its own. Complete at the end is only reached
                // when no exception occurs.
                using (var scope = new TransactionScope(
                    TransactionScopeOption.Suppress,
                    TransactionScopeAsyncFlowOption.Enabled))
                {
                    var bookMarkIds = new Dictionary<int, FilterBookmark>();
                    // Only application-level dashboard bookmarks, those with no dashboard id, are
                    // selected here.
                    var bookmarks = await GetApplicationDataAsync<FilterBookmark>(w => w.ApplicationId == sourceApplication.Id &&
                                                                                      w.DashboardId == null &&
                                    (int)w.Type == (int)FilterBookmarkType.DashboardBookmark);
                    bookmarks.ForEach(x => { bookMarkIds[duplicatedApplication.Id] = x; });

                    var formulaIds = new Dictionary<int, ApplicationFormula>();
                    // Formulas are read untracked and keyed by their source id. This map lets
                    // SetNewIdInConfigs look up formulas referenced in card configs.
                    var formulas = await _db.ApplicationFormulas.Where(x => x.ApplicationId == applicationId).AsNoTracking().ToListAsync();
                    formulas.ForEach(x => { formulaIds[x.Id] = x; });


                    // The copy is saved before anything else so that it has a database Id, which
                    // CloneCalendarAsync and the restriction lookup below need.
                    _db.Add(duplicatedApplication);
                    await _db.SaveChangesAsync();

                    // fieldIds starts empty and is handed to CloneCalendarAsync, then to
                    // SetNewIdInConfigs and DuplicateApplicationElements. Any entries it holds
                    // come from those calls.
                    var fieldIds = new Dictionary<int, DataSetField>();
                    // Only calendar data sets are cloned at this step; common data sets are
                    // handled later.
                    var dataSetsFlat = dataSets.Where(x => x.DataSet.Type == DataSetType.Calendar).ToList();
                    var clonedCalendardataSets =
                        await CloneCalendarAsync(userId, duplicatedApplication.Id, dataSetsFlat, fieldIds);
                    duplicatedApplication.ApplicationDataSets.AddRange(clonedCalendardataSets);
                    await _db.SaveChangesAsync();

                    var dashboardIds = new Dictionary<int, Dashboard>();
                    foreach (var dashboard in sourceApplication.Dashboards)
                    {
                        var dupDashboard = dashboard.Clone();

                        // Public dashboards are reassigned to the caller; the others keep the
                        // owner carried over by Clone.
                        if (dupDashboard.IsPublic)
                        {
                            dupDashboard.OwnerId = userId;
                        }

                        // OriginalId records which source dashboard this copy came from.
                        dupDashboard.OriginalId = dashboard.Id;

                        List<DashboardItem> resultCards = new();
                        // Container cards are sorted first, so containers are cloned before the
                        // other top-level cards.
                        if (dashboard.Items.Any(x => x.GraphType == GraphType.container))
                        {
                            dashboard.Items = dashboard.Items.OrderByDescending(x => x.GraphType == GraphType.container).ToList();
                        }

                        foreach (var card in dashboard.Items.ToList())
                        {
                            // Only top-level cards are cloned directly. Child cards reach the copy
                            // through the ChildItems of their cloned parent, so cloning them again
                            // here would create duplicates.
                            if (card.ParentItemId == null)
                            {
                                var dupItem = card.Clone();

                                if (dupItem.ChildItems.Any())
                                {
                                    // Each child of the cloned card is passed to
                                    // ReplaceParentChildLinks together with its new parent.
                                    dupItem.ChildItems.ForEach(x => ReplaceParentChildLinks(dupItem, x));
                                }

                                resultCards.Add(dupItem);
                                // Config ids are remapped on the card and on each of its children,
                                // using the formula and field maps built above.
                                SetNewIdInConfigs(dupItem, formulaIds, fieldIds);
                                foreach (var child in dupItem.ChildItems)
                                {
                                    SetNewIdInConfigs(child, formulaIds, fieldIds);
                                }
                            }
                        }

                        dupDashboard.Items = resultCards;

                        // Dashboard bookmarks of the source dashboard are fetched and added to the
                        // copy's bookmark collection.
                        var dupFilterBookmarks = await GetApplicationDataAsync<FilterBookmark>(w => w.DashboardId == dashboard.Id && 
                                                                                                    (int)w.Type == (int)FilterBookmarkType.DashboardBookmark);
                        dupFilterBookmarks.ForEach(bookmark => { dupDashboard.FilterBookmarks.Add(bookmark); });

                        duplicatedApplication.Dashboards.Add(dupDashboard);
                        dashboardIds.Add(dashboard.Id, dupDashboard);
                    }

                    // One save writes all copied dashboards, their cards and bookmarks.
                    await _db.SaveChangesAsync();

                    var commonDataSets = dataSets.Where(x => x.DataSet.Type == DataSetType.Common).ToList();
                    commonDataSets.ForEach(x => x.Id = 0);

                    sourceApplication.ApplicationDataSources.ForEach(x => x.Id = 0);
                    duplicatedApplication.Dashboards.ForEach(x => x.Id = 0);

                    // OriginalId always points at the root application. For example, copying app 5
                    // (OriginalId 0) gives OriginalId 5, and copying that copy (OriginalId 5)
                    // still gives 5.
                    duplicatedApplication.OriginalId = sourceApplication.OriginalId == 0 ? applicationId : sourceApplication.OriginalId;
                    await DuplicateApplicationElements(duplicatedApplication, fieldIds);
                    // Restrictions found for the new application are set to locked and marked for
                    // update.
                    List<Restriction> restrictions = await _restrictionsService.GetRestrictionsByAppId(duplicatedApplication.Id);
                    foreach (Restriction restriction in restrictions)
                    {
                        restriction.IsLocked = true;
                    }

                    _db.UpdateRange(restrictions);

                    // Two records are written on success: a Duplicate event for the source and a
                    // Create event for the copy, whose detail names the source.
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableAction.Duplicate, 
                        "application", 
                        sourceApplication.Name, 
                        sourceApplication.Id,
                        "Success",
                        null);
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableAction.Create, 
                        "application", 
                        duplicatedApplication.Name, 
                        duplicatedApplication.Id,
                        "Success",
                        $"Duplicated from: {sourceApplication.Name} (ID: {sourceApplication.Id})");
                    scope.Complete();
                }
                return OperationResult.Success(duplicatedApplication);
            }
            catch (Exception ex)
            {
                // Any exception from loading, saving or auditing is returned as an error result
                // instead of being thrown.
                return OperationResult.Error<Application>(ex);
            }
        }
    }
}
