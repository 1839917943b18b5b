/*
 * Imports exported applications into the database inside a transaction that is begun only when
 * none is already open. Empty application models are created first; when data sources are
 * included, data sources, data sets, relationships, filters, drill states and nested expression
 * references follow, along with related-field updates and optional security rules. Errors gathered
 * in dataCollection.ErrorResponses are checked at two points. If any exist,
 * OnErrorApplicationImport runs with the created models and an error result carrying the
 * serialized list is returned without a commit. On success, change notifications go out, the
 * transaction commits, and the import is logged.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Data;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Handlers;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Infrastructure.Models.ModelFiliters;
using ZaldeTec.Core.Infrastructure.Session;
using ZaldeTec.Core.Infrastructure.Transactions;
using ZaldeTec.Core.Infrastructure.Validation;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.DataHandling;
using ZaldeTec.Core.Interfaces.Infrastructure;
using ZaldeTec.Core.Interfaces.Infrastructure.Knowledge;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Responses;
using ZaldeTec.ExternalUserImport;
using ZaldeTec.ExternalUserImport.Interfaces.Auth;
using ZaldeTec.ExternalUserImport.Json;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.SecurityRules;
using ZaldeTec.Resources.Data;
using ZaldeTec.Services.ApplicationServices.ApplicationExporting;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.ApplicationServices.Validation;
using ZaldeTec.Services.BackgroundTasks;
using ZaldeTec.Services.Infrastructure.Core;
using ZaldeTec.Services.Infrastructure.ModelMergers;
using ZaldeTec.Services.Mappings.Merger;
using ZaldeTec.Services.Mappings.Views.Application;
using ZaldeTec.Services.Mappings.Views.General;
using ZaldeTec.Services.ModelServices;
using ZaldeTec.Services.ModelServices.NestedExpressions;
using ZaldeTec.Services.ModelServices.ProjectModelService;
using ZaldeTec.Services.Utils;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using System.Linq;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using ZaldeTec.Services.QlShared.FilterService;
using ZaldeTec.Services.QlShared.FilterService.Default;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using ZaldeTec.ViewModels.Admin;
using ZaldeTec.ViewModels.Application.ExternalAuthSetting;
using ZaldeTec.Infrastructure.ExternalJobs.Data;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationImporter
	{
		public async Task<IOperationResult> ImportAsync(IList<AppImportInfo> applications,
			ApplicationsExportViewModel applicationsExportView, string ownerId, ImportDataCollections dataCollection,
			bool needDataSourceExport, string fileName, bool exportSecurityRules, CancellationToken cToken = default)
		{
			// The publisher is built per call, and the subscriber is attached before any message
			// is published so that every ImportedApplicationMessage below reaches it.
			var _publisher = _publisherFactory.CreatePublisher();
			_publisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(_db,
				_dataHandlersService.GetDefaultStorableHandler(), _logger));
			// This can be null when an outer transaction already exists, which is why commit goes
			// through CommitIfNotNullAsync and the finally block checks for null before disposing.
			var currentTransaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
			try
			{
				_logger.StartAppImport();

				var modelList = await CreateEmptyApplicationsAsync(applications, applicationsExportView.ApplicationViews,
					ownerId, dataCollection, cToken);

				if (needDataSourceExport)
				{
					await CreateDataSourcesAsync(applicationsExportView, ownerId, dataCollection,
						applicationsExportView.ApplicationDataSourceViews, cToken);

					// Checked before the application data source, data set and relationship steps,
					// so that they never run on top of failed data-source creation; the early
					// return still passes through finally, disposing the uncommitted transaction.
					if (dataCollection.ErrorResponses.Count > 0)
					{
						await OnErrorApplicationImport(dataCollection, modelList, cToken);
						return OperationResult.Error(new Exception(JsonSerializer.Serialize(dataCollection.ErrorResponses,
							JsonSerializerOptionsPresets.CyrillicAllowedEncoder)));
					}

					await CreateApplicationDataSourcesAsync(applicationsExportView.ApplicationDataSourceViews, dataCollection);
					await CreateApplicationDataSetsAsync(applicationsExportView.ApplicationDataSetViews, dataCollection);
					await CreateModelRelationshipsAsync(applicationsExportView.RelationshipViews, dataCollection);
				}

				// Runs in both modes, with needDataSourceExport telling it whether data sources
				// were imported alongside the applications.
				await UpdateRelatedFieldsAsync(modelList, applicationsExportView.ApplicationViews,
					applicationsExportView.DataSourceViews, ownerId, needDataSourceExport, fileName, dataCollection,
					cToken);

				if (needDataSourceExport)
				{
					var appFiltersImporter = new AppFiltersImporter(_db, _mapper, _appRepo);
					await appFiltersImporter.CreateFiltersAsync(applicationsExportView, dataCollection, cToken);

					// Drill states from every item of every dashboard of every application are
					// flattened into one list and handled in a single call.
					await CreateDrillStatesAsync(applicationsExportView.ApplicationViews
						.SelectMany(x => x.DashboardViews)
						.SelectMany(x => x.ItemViews)
						.SelectMany(x => x.DrillStates)
						.ToList(),
						dataCollection, cToken);

					await CreateNestedExpressionReferencesAsync(applicationsExportView.ApplicationViews, dataCollection, cToken);
				}

				if (exportSecurityRules &&
					applicationsExportView.SecurityRuleExportViews is { Count: > 0 })
				{
					await ImportSecurityRulesAsync(applicationsExportView.SecurityRuleExportViews, dataCollection);
				}

				// Each new model and each of its dashboards is announced as created only after all
				// import steps have finished.
				foreach (var model in modelList)
				{
					await _resourceMediator.Notify(model, ChangeType.Create);

					foreach (var d in model.Dashboards)
						await _resourceMediator.Notify(d, ChangeType.Create);
				}

				// A failure for one application is logged and recorded rather than rethrown, so
				// the remaining old-to-new id pairs are still published; the recorded errors then
				// fail the whole import at the next check.
				foreach (var (oldModelId, newModelId) in dataCollection.OldAppIdToNew)
				{
					try
					{
						await _publisher.NotifySubscribersAsync(new ImportedApplicationMessage(oldModelId, newModelId),
							cToken);
					}
					catch (Exception ex)
					{
						_logger.ErrorAppImport(ex.ToString());
						dataCollection.ErrorResponses.Add(new ErrorResponse($"Error while import application with id {oldModelId}. " +
																	$"Error: {ex.Message}"));
					}
				}

				// This second check also covers errors added by the steps after the first check,
				// not just the publishing loop.
				if (dataCollection.ErrorResponses.Count > 0)
				{
					await OnErrorApplicationImport(dataCollection, modelList, cToken);
					return OperationResult.Error(new Exception(JsonSerializer.Serialize(dataCollection.ErrorResponses,
						JsonSerializerOptionsPresets.CyrillicAllowedEncoder)));
				}

				// Reached only when no errors were recorded, so partial imports are never
				// committed by this method.
				await currentTransaction.CommitIfNotNullAsync(cToken);
			}
			finally
			{
				if (currentTransaction != null)
					await currentTransaction.DisposeAsync();
			}

			// Runs after the transaction is disposed and only on the success path, because both
			// error paths return earlier.
			await LogImportOperationAsync(dataCollection, needDataSourceExport);
			return OperationResult.Success();
		}
	}
}
