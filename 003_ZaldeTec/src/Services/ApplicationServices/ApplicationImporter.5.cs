/*
 * Imports a batch of exported applications inside one transaction: empty application records are
 * created first, and when data sources are requested, data sources, application data sources, data
 * sets and model relationships follow. Related fields are then updated, followed by filters, drill
 * states and nested expression references. Every step shares the ImportDataCollections instance,
 * which carries the old-to-new application id map and the accumulated error responses. Once the
 * data is written, each imported application is announced to a subscriber that actualizes shadow
 * relationships. Any collected error triggers OnErrorApplicationImport and an error result;
 * otherwise the transaction commits and the import is logged.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Resources.Localization;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application.AppExportModels;
using FilterBookmark = ZaldeTec.Database.Entities.FilterBookmark;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices {
    public sealed partial class ApplicationImporter : IApplicationImporter {
        public async Task<IOperationResult> ImportApplicationsAsync
        (
            IList<AppImportInfo> applications,
            ApplicationsExportViewModel applicationsExportView,
            string ownerId,
            ImportDataCollections dataCollection,
            bool needDataSourceExport,
            string? filePath,
            CancellationToken cToken
        ) {
            // A fresh publisher is built for each call, and the subscriber must be attached before
            // the notification loop below or the messages would reach no one.
            var publisher = _publisherFactory.CreatePublisher();
            publisher.AddSubscriber(
                new ShadowRelationshipsActualizerSubscriber(_db, _dataHandlersService.GetDefaultStorableHandler(), _logger)
            );
            await using (var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
            {
                _logger.StartAppImport();
                // The empty applications are created first so later steps can resolve new ids; the
                // same list is handed to OnErrorApplicationImport on either failure path.
                var emptyApps = await CreateEmptyApplicationsAsync
                (
                    applications,
                    applicationsExportView.ApplicationViews,
                    ownerId,
                    dataCollection,
                    cToken
                );
                if (needDataSourceExport)
                {
                    await CreateDataSourcesAsync
                    (
                        applicationsExportView,
                        ownerId,
                        dataCollection,
                        applicationsExportView.ApplicationDataSourceViews,
                        cToken
                    );
                    // Errors are checked right after data source creation so that the dependent
                    // application data sources, data sets and relationships are never built on
                    // failed sources.
                    if (dataCollection.ErrorResponses.Count > 0)
                    {
                        await OnErrorApplicationImport(dataCollection, emptyApps, cToken);
                        return OperationResult.Error(new AggregateException(dataCollection.ErrorResponses.Select(er => new Exception(er.Error))));
                    }
                    // These run in this order: data sources, then data sets, then relationships.
                    await CreateApplicationDataSourcesAsync(applicationsExportView.ApplicationDataSourceViews, dataCollection);
                    await CreateApplicationDataSetsAsync(applicationsExportView.ApplicationDataSetViews, dataCollection);
                    await CreateModelRelationshipsAsync(applicationsExportView.RelationshipViews, dataCollection);
                }
                // This step runs whether or not data sources were imported, with
                // needDataSourceExport passed through.
                await UpdateRelatedFieldsAsync
                (
                    emptyApps,
                    applicationsExportView.ApplicationViews,
                    applicationsExportView.DataSourceViews,
                    ownerId,
                    needDataSourceExport,
                    filePath,
                    dataCollection,
                    cToken
                );
                if (needDataSourceExport)
                {
                    // Filters, drill states and nested expression references are created only when
                    // data sources were imported.
                    await new AppFiltersImporter(_db, _mapper, _appRepo).CreateFiltersAsync(applicationsExportView, dataCollection, cToken);
                    // Drill states are gathered from every item of every dashboard of every
                    // application into one list.
                    await CreateDrillStatesAsync
                    (
                        applicationsExportView.ApplicationViews
                            .SelectMany(x => x.DashboardViews)
                            .SelectMany(x => x.ItemViews)
                            .SelectMany(x => x.DrillStates)
                            .ToList(),
                        dataCollection,
                        cToken
                    );
                    await CreateNestedExpressionReferencesAsync(applicationsExportView.ApplicationViews, dataCollection, cToken);
                }
                // One ImportedApplicationMessage is sent for each entry in OldAppIdToNew.
                foreach (var kv in dataCollection.OldAppIdToNew)
                {
                    var oldAppId = kv.Key;
                    var newAppId = kv.Value;
                    // A failure for one application is logged and recorded rather than rethrown,
                    // so the remaining applications are still notified.
                    try
                    {
                        await publisher.NotifySubscribersAsync(new ImportedApplicationMessage(oldAppId, newAppId), cToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorAppImport(ex.ToString());
                        dataCollection.ErrorResponses.Add(new ErrorResponse(
                            $"Error while import application with id {oldAppId}. " +
                            $"Error: {ex.Message}"));
                    }
                }
                // This second check catches errors added by any step after the first check,
                // including the notification failures above.
                if (dataCollection.ErrorResponses.Count > 0)
                {
                    await OnErrorApplicationImport(dataCollection, emptyApps, cToken);
                    return OperationResult.Error(new AggregateException(dataCollection.ErrorResponses.Select(er => new Exception(er.Error))));
                }
                await transaction.CommitIfNotNullAsync(cToken);
            }
            // Logging runs after the transaction block has been disposed, so it happens outside
            // the transaction.
            await LogImportOperationAsync(dataCollection, needDataSourceExport);
            return OperationResult.Success();
        }
    }
}
