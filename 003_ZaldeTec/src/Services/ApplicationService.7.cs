/*
 * Rewires an application's data-source and data-set links to match a request, after checking that
 * the caller owns the unlocked personal directory holding the application and can read every data
 * set involved. Links to data sources left out of the request are dropped. So are the
 * application's data-set links for data sets under those sources, the model relationships touching
 * their fields, and filters handed to the data-set service. New source and data-set links are then
 * added, and all staged changes are committed by one SaveChangesAsync. Any exception becomes an
 * error result.
 */
using ZaldeTec.Auth.Strategies;
using FluentValidation;
using Hangfire;
using Hangfire.PostgreSql;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Configuration;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Props;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Base;
using ZaldeTec.ViewModels.DataModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Global;

namespace ZaldeTec.Services;
/// <summary>
/// This is the logical layer provided to the Application API interface.
/// Including all the logical encoding of apps.
/// </summary>
public sealed partial class ApplicationService
{
    /// <summary>
    /// This is the logical layer of the application update data source.
    /// </summary>
    public async Task<IOperationResult> UpdateSourceApplicationRelatedData(ApplicationRelatedDataViewModel applicationParameters, string userId, bool isAdmin)
    {
        try
        {
            // Loads the directory for the ownership check, and the current data-set links with
            // their data sets, which the read-permission loop below dereferences.
            var application = await _db.Applications
                .Include(a => a.Directory)
                .Include(a => a.ApplicationDataSources)
                .ThenInclude(ads => ads.DataSource)
                .ThenInclude(ds => ds.DataSets)
                .Include(application => application.ApplicationDataSets)
                .ThenInclude(applicationDataSet => applicationDataSet.DataSet)
                .FirstOrDefaultAsync(f => f.Id == applicationParameters.ApplicationId);
            if (application is null)
                return OperationResult.NotFound<ApplicationInfoExportViewModel>();
            // All three conditions must hold: a personal directory, owned by this user, and not
            // locked. A shared directory or a locked one is denied even for its owner.
            if (application.Directory.DirectoryType != DirectoryType.Personal || application.Directory.OwnerId != userId || application.Directory.Locked)
                return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();
            if (isAdmin)
            {
                // The existence checks compare match counts with request lengths. A request with
                // DataSources [3, 3] where only source 3 exists counts 1 against a length of 2, so
                // it is rejected as invalid data.
                var dataSourceExists = await _db.DataSources.Where(d => d.Id == applicationParameters.DatasourceId).CountAsync() > 0;
                var dataSourcesExists = await _db.DataSources.Where(x => applicationParameters.DataSources.Contains(x.Id)).CountAsync() == applicationParameters.DataSources.Length;
                var dataSetsExists = await _db.DataSets.Where(d => applicationParameters.DataSets.Contains(d.Id)).CountAsync() == applicationParameters.DataSets.Length;
                if (!dataSourceExists || !dataSourcesExists || !dataSetsExists)
                    return OperationResult.Error(new ArgumentException("The data is invalid"));
            }
            if (application.ApplicationDataSets != null)
            {
                foreach (var applicationDataSet in application.ApplicationDataSets)
                {
                    // Read access is required on every data set already linked, not only on the
                    // new ones, so losing access to any current link blocks the whole update.
                    var hasAuth = await _resourceService.IsResourceAccessible(userId, ResourceType.Dataset, applicationDataSet.DataSet.Id.ToString(), ZaldeTecOperations.Read);
                    if (!hasAuth)
                        return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();
                }
            }
            foreach (var requestedDataSetId in applicationParameters.DataSets)
            {
                // Requested data sets are checked by id string before anything is staged, so a
                // denial leaves the tracked entities untouched.
                var hasAuth = await _resourceService.IsResourceAccessible(userId, ResourceType.Dataset, requestedDataSetId.ToString(), ZaldeTecOperations.Read);
                if (!hasAuth)
                    return OperationResult.AccessDenied<ApplicationInfoExportViewModel>();
            }
            application.DatasourceId = applicationParameters.DatasourceId;

            // Current source links are reloaded with each data source's data sets, so that a
            // removed source can be expanded into the data-set ids it carries.
            var sourceApplicationDataSources = await _db.ApplicationDataSources
                .Where(w => w.ApplicationId == applicationParameters.ApplicationId)
                .Include(i => i.DataSource)
                .ThenInclude(t => t.DataSets)
                .ToArrayAsync();
            var removedApplicationDataSources = sourceApplicationDataSources
                .Where(w => !applicationParameters.DataSources.Contains(w.DataSourceId))
                .ToArray();
            foreach (var removedDataSource in removedApplicationDataSources)
            {
                _db.Remove(removedDataSource);
            }
            var sourceApplicationDataSets = await _db.ApplicationDataSets
                .Where(w => w.ApplicationId == applicationParameters.ApplicationId)
                .Include(x => x.DataSet).ThenInclude(x => x.Fields)
                .ToArrayAsync();

            // Removing source 7, which owns data sets 10 and 11, yields [10, 11]. Only links to
            // those ids are dropped. Links to other data sets stay even when the request leaves
            // them out.
            var relatedRemovedDataSetIds = removedApplicationDataSources
                .SelectMany(s => s.DataSource.DataSets)
                .Select(s => s.Id)
                .Distinct()
                .ToArray();

            var removedApplicationDataSets = sourceApplicationDataSets
                .Where(w => relatedRemovedDataSetIds.Contains(w.DataSetId))
                .ToArray();

            var removedDataSetsFields = removedApplicationDataSets
                .Select(x => x.DataSet)
                .SelectMany(x => x.Fields)
                .Select(x => x.Id)
                .ToArray();

            // A relationship is removed when either its left or its right field belongs to a
            // removed data set, limited to this application's relationships.
            var relations = await _db.ModelRelationships.Where(x => (removedDataSetsFields.Contains(x.LeftFieldId) || removedDataSetsFields.Contains(x.RightFieldId)) && x.ApplicationId == applicationParameters.ApplicationId)
                .ToArrayAsync();
            foreach (var removedDataSet in removedApplicationDataSets)
            {
                _db.Remove(removedDataSet);
            }
            foreach (var modelRelationship in relations)
            {
                _db.Remove(modelRelationship);
            }

            // This runs before SaveChangesAsync, so the removals staged above are not yet
            // committed when the service is called.
            await _dataSetsService.RemoveFiltersAsync(applicationParameters.ApplicationId, removedDataSetsFields);
            foreach (var newApplicationDataSource in applicationParameters.DataSources
                         .Where(w => !sourceApplicationDataSources.Any(x => x.DataSourceId == w))
                         .ToArray())
            {
                _db.Add(new ApplicationDataSource
                {
                    ApplicationId = applicationParameters.ApplicationId,
                    DataSourceId = newApplicationDataSource
                });
            }
            // Requested ids are resolved against stored data sets, so an id with no row is skipped
            // here rather than reported.
            var dataSets = await _db.DataSets.Where(w => applicationParameters.DataSets.Contains(w.Id)).ToArrayAsync();
            foreach (var newApplicationDataSet in dataSets
                         .Where(w => !sourceApplicationDataSets.Any(x => x.DataSetId == w.Id))
                         .Select(s => s.Id)
                         .ToArray())
            {
                _db.Add(new ApplicationDataSet
                {
                    ApplicationId = applicationParameters.ApplicationId,
                    DataSetId = newApplicationDataSet
                });
            }
            // Every removal, addition and the new DatasourceId value are written by this single
            // save.
            await _db.SaveChangesAsync();
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            // Database and service failures are returned as an error result instead of being
            // thrown to the caller.
            return OperationResult.Error(ex);
        }
    }
}
