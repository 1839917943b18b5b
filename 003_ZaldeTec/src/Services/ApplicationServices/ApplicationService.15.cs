/*
 * Reconciles which data sources and data sets an application is linked to with a requested set,
 * and creates new applications. The update builds a publisher with two subscribers that share the
 * service's database context. It then checks that the target application exists and that the
 * requested data sets are valid, stages removals and additions of link rows, and clears filters
 * over the removed fields. Subscribers are notified at the BeforeDataSource and AfterDataSource
 * stages before the single save, and at BeforeModel after it. Creation saves a new application in
 * the default directory and then writes an audit record.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.DataProcessing;
using ZaldeTec.Models.ETL;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// Application service.
/// </summary>
public sealed partial class ApplicationService : IApplicationService
{
    /// <summary>
    /// Updates application related data asynchronous.
    /// </summary>
    /// <param name="sourceApplication">The source application.</param>
    /// <param name="applicationParameters">The application view model.</param>
    /// <param name="cToken">The cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task<IOperationResult> UpdateApplicationRelatedDataAsync(Models.Application sourceApplication, ApplicationRelatedDataViewModel applicationParameters, CancellationToken cToken)
    {
        // This is computed outside the try so that the catch block can include the same change
        // parameters in its error audit.
        var serializedChangeParameters = GetChangeParameters(sourceApplication, applicationParameters);

        try
        {
            var publisher = _publisherFactory.CreatePublisher();

            var defaultStorableHandler = _dataHandlersService.GetDefaultStorableHandler();
            // Both subscribers receive every DataSetsUpdatingInModelMessage published below. They
            // were given the same _db, so anything they stage is committed by the same
            // SaveChangesAsync.
            publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, defaultStorableHandler, _logger));
            publisher.AddSubscriber(new ModelRelationshipsActualizerSubscriber(_db));

            // The requested datasource id is copied onto the passed-in application before the
            // stored application is looked up by the parameters' ApplicationId.
            sourceApplication.DatasourceId = applicationParameters.DatasourceId;

            var application = await _appRepo.GetAppOrDefaultAsync(applicationParameters.ApplicationId, cToken);
            // A missing application gets a failure audit and a NotFound result, before any
            // notification is published or any link changes.
            if (application is null)
            {
                await _auditService.AddEventAuditRecordAsync(LoggableAction.Update, "application", null,
                    applicationParameters.ApplicationId, "Failed", "Application is not found");

                return OperationResult.NotFound<Models.Application>();
            }

            var datasetsSame = await ValidateRelatedDataSetsAsync(sourceApplication.Id, applicationParameters.DataSets, cToken);
            if (!datasetsSame)
                return OperationResult.Error(new Exception(_sharedLocalizer["DifferentDataSources"]));

            // The data-source links are loaded with their data sets so that removing a source can
            // also remove the data sets that belong to it.
            var sourceApplicationDataSources = await _db.ApplicationDataSources
                .Where(w => w.ApplicationId == application.Id)
                .Include(i => i.DataSource).ThenInclude(t => t.DataSets)
                .ToArrayAsync(cToken);

            // These are existing links whose source is not requested. With existing sources {1,2}
            // and requested {2,3}, only the link to 1 is removed.
            var removedDataSources = sourceApplicationDataSources
                .Where(w => !applicationParameters.DataSources.Contains(w.DataSourceId))
                .ToArray();

            // remove datasource relation
            _db.ApplicationDataSources.RemoveRange(removedDataSources);

            // Fields are included so that the ids of removed fields can be gathered for filter
            // removal.
            var sourceApplicationDataSets = await _db.ApplicationDataSets
                .Where(w => w.ApplicationId == application.Id)
                .Include(i => i.DataSet)
                .ThenInclude(x => x.Fields)
                .ToArrayAsync(cToken);
            
            // ship those which are not related to the new application data sources
            var relatedRemovedDataSetIds = removedDataSources
                .SelectMany(s => s.DataSource.DataSets)
                .Select(s => s.Id)
                .Distinct()
                .ToArray();

            // A data set link is removed when it is not requested, or when its data set belongs to
            // a removed source even if it is requested. If source 1 owns data set 10 and the
            // request keeps 10 but drops source 1, link 10 is still removed.
            var removedDataSets = sourceApplicationDataSets
                .Where(w => applicationParameters.DataSets.Contains(w.DataSetId) == false || relatedRemovedDataSetIds.Contains(w.DataSetId))
                .ToArray();

            // updatedDatasets holds only the removed data set ids and is reused for every Remove
            // notification.
            var updatedDataSetIds = new List<int>();
            updatedDataSetIds.AddRange(removedDataSets.Select(x => x.DataSetId));
            var updatedDatasets = updatedDataSetIds.ToArray();

            // The first Remove notification runs after the source links are staged for deletion
            // but before anything is saved or added.
            await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(application.Id, updatedDatasets, EventChangeType.Remove, EventStage.BeforeDataSource), cToken);

            var removedFieldIds = removedDataSets
                .Select(x => x.DataSet)
                .SelectMany(x => x.Fields)
                .Select(x => x.Id)
                .ToArray();

            _db.ApplicationDataSets.RemoveRange(removedDataSets);
            // Filters of this application that use fields of removed data sets are removed.
            await _filterService.RemoveFiltersAsync(application.Id, removedFieldIds);

            // Only requested sources that are not already linked get a new link, so existing links
            // are left untouched. In the example above, a link to source 3 is added.
            foreach (var dataSourceId in applicationParameters.DataSources.Where(w => sourceApplicationDataSources.All(a => a.DataSourceId != w)))
                _db.Add(new ApplicationDataSource { ApplicationId = application.Id, DataSourceId = dataSourceId });

            // Only requested ids that exist as data sets are loaded, so unknown ids are dropped
            // silently.
            var dataSets = await _db.DataSets.Where(w => applicationParameters.DataSets.Contains(w.Id)).ToArrayAsync(cToken);

            // create new relations for existing or added data sets
            IEnumerable<DataSet> filteredDataSetsToAdd = dataSets
                .Where(w => sourceApplicationDataSets.All(a => a.DataSetId != w.Id));

            var dataSetsToAddIds = filteredDataSetsToAdd
                .Select(x => x.Id).ToArray();

            // The Add notification at BeforeDataSource is published before the new data set links
            // are staged.
            await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(application.Id, dataSetsToAddIds, EventChangeType.Add, EventStage.BeforeDataSource), cToken);
            foreach (var dataSetId in dataSetsToAddIds)
                _db.Add(new ApplicationDataSet { ApplicationId = application.Id, DataSetId = dataSetId });

            // The AfterDataSource notifications come after all links are staged but still before
            // the save.
            await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(application.Id, updatedDatasets, EventChangeType.Remove, EventStage.AfterDataSource), cToken);
            await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(application.Id, dataSetsToAddIds, EventChangeType.Add, EventStage.AfterDataSource), cToken);

            // One save commits the link removals, the link additions and whatever the subscribers
            // staged, together.
            await _db.SaveChangesAsync(cToken);

            // BeforeModel notifications run after the save, so their handlers see the committed
            // links.
            await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(application.Id, updatedDatasets, EventChangeType.Remove, EventStage.BeforeModel), cToken);

            await publisher.NotifySubscribersAsync(new DataSetsUpdatingInModelMessage(application.Id, dataSetsToAddIds, EventChangeType.Add, EventStage.BeforeModel), cToken);

            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.ApplicationDataSetsUpdated, ImportanceLevel.None, nameof(Models.Application), sourceApplication.Name, sourceApplication.ExternalId.ToString(),
                serializedChangeParameters, "Success", "Application related data (models, FKeys for data connections and dataSets) was updated");

            // Modified info is updated only after the success audit has been written.
            await _appModifiedInfoService.TryUpdateApplicationModifiedInfoAsync(sourceApplication.ExternalId, null, cToken);

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            // Any exception from the validation, the notifications, the save or the audit ends up
            // here. An exception raised after the save still returns Error, even though the link
            // changes are already committed.
            await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.ApplicationDataSetsUpdated, nameof(Models.Application), sourceApplication.Name, sourceApplication.ExternalId.ToString(),
                serializedChangeParameters, ex.Message);

            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Creates an application with Custom origin that is not publicly visible, using the caller's
    /// applicationId as its ExternalId, and records an audit entry for it.
    /// </summary>
    public async Task<IOperationResult<Models.Application>> CreateApplicationAsync(ApplicationViewModel applicationViewModel, string userId, Guid applicationId, CancellationToken cToken)
    {
        var directory = await _dtService.GetDefaultDirectoryAsync(cToken);
        // The error message contains the enum's numeric value, not its name.
        if (directory is null)
            return OperationResult.Error<Models.Application>($"Directory {(int)ApplicationDirectory.Applications} is not found.");

        var application = new Models.Application()
        {
            DirectoryId = directory.Id,
            CreatedDate = DateTime.UtcNow,
            CreatedUserId = userId,
            Name = applicationViewModel.Name,
            OriginSourceId = (Int32)ApplicationSource.Custom,
            SourceUid = string.Empty,
            PublicVisible = false,
            TechnicalName = applicationViewModel.TechnicalName,
            ExternalId = applicationId,
            DatasourceId = applicationViewModel.DatasourceId
        };

        _db.Add(application);
        // The save is outside the try, so a database failure propagates to the caller without an
        // error audit.
        await _db.SaveChangesAsync(cToken);

        try
        {
            // The audit lists each initial property as a change from null to its new value;
            // CreatedDate is reduced to its date part and formatted in invariant culture.
            await _auditService.AddSecurityAuditRecordAsync(
                SecurityLoggableAction.APIApplicationCreated,
                ImportanceLevel.Low,
                nameof(Models.Application),
                application.Name,
                application.ExternalId.ToString(),
                new ChangedParameterRecord[]
                {
                    new(null, nameof(Models.Application.Name), application.Name),
                    new(null, nameof(Models.Application.CreatedDate), application.CreatedDate.Date.ToString(CultureInfo.InvariantCulture)),
                    new(null, nameof(Models.Application.CreatedUserId), application.CreatedUserId),
                    new(null, nameof(Models.Application.ExternalId), application.ExternalId.ToString()),
                    new(null, nameof(Models.Application.DatasourceId), application.DatasourceId.ToString()!)
                },
                AuditRecordMessageDetailed.Success);

            return OperationResult.Success(application);
        }
        catch (Exception ex)
        {
            // If the success audit throws, the application is already saved, yet the caller
            // receives Error after an error audit.
            await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.APIApplicationCreated, nameof(Models.Application), application.Name!, application.ExternalId.ToString(), message: ex.Message);
            return OperationResult.Error<Models.Application>(ex);
        }
    }
}
