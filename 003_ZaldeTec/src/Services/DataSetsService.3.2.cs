/*
 * Creates and copies data sets together with the applications that expose them, saving through the
 * shared EF Core context and reporting every outcome as an operation result instead of throwing.
 * Both add paths follow the same order: resolve referenced rows, build a DataSet from a trimmed
 * view model, normalize the dashboard query, attach a new Application, save the graph in one call,
 * then refresh client roles. Bulk copying hands its work to BulkDuplicateInnerAsync inside a
 * transaction obtained from the transaction manager.
 */
using System.Security.Claims;
using System.Text.Json;
using AutoMapper;
using FluentValidation;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using NLog;
using ZALDETEC.Backend.Services.Interfaces;
using ZaldeTec.Controllers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.DataLayer;
using ZaldeTec.DataLayer.Repositories;
using ZaldeTec.ExternalResources;
using ZaldeTec.ExternalUserImportService;
using ZaldeTec.Logic;
using ZaldeTec.Models;
using ZaldeTec.QLicenseCore;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Settings;
using ZaldeTec.Settings.Models;
using ZaldeTec.SharedResources;
using ZaldeTec.ViewModels.DataSet;
using QlikSense;
using Log = ZaldeTec.Common.Log;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    #region Public methods

    /// <summary>
    /// Returns a success result wrapping the inner copy result, or an error result carrying the
    /// exception; no exception escapes.
    /// </summary>
    public async Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicate(IReadOnlyList<DataSet> dataSets,
        string ownerId, CancellationToken cToken)
    {
        try
        {
            // A null transaction is allowed, so this method commits only when it received a
            // transaction object.
            await using var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
            try
            {
                var result = await BulkDuplicateInnerAsync(dataSets, ownerId);

                if (transaction is not null)
                {
                    await transaction.CommitAsync(cToken);
                }

                return OperationResult.Success(result);
            }
            catch (Exception ex)
            {
                // Failures from the copy or the commit end up here; the outer catch only sees
                // failures from starting the transaction.
                _logger.LogError(ex, ex.Message);
                return OperationResult.Error<BulkDuplicateDataSetsResult>(ex);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return OperationResult.Error<BulkDuplicateDataSetsResult>(ex);
        }
    }


    /// <summary>
    /// Adds a workspace application whose app identity comes from the existing application with
    /// this id, linked to a newly built data set. A missing data source, client or application ends
    /// as an error result, not an exception.
    /// </summary>
    public async Task<IOperationResult> AddWorkspaceWithExistingDataSet(DataSetViewModel dataSetInput,
        int id,
        ClaimsPrincipal user,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var dataSource = await _context.DataSources.SingleOrDefaultAsync(d => d.Id == dataSetInput.DataSourceId) ??
                             throw new ZaldeTecException($"DataSource with ID: {dataSetInput.DataSourceId} not found.");

            var classicParameters = new List<DataSetParameter>();
            if (dataSetInput.ClassicParameters is not null)
            {
                // Only name, value and type are copied into each parameter; without input
                // parameters the data set gets an empty list rather than null.
                classicParameters = dataSetInput.ClassicParameters.Select(param => new DataSetParameter
                {
                    Name = param.Name, Value = param.Value,
                    Type = param.Type
                }).ToList();
            }

            var client = await _context.Clients.SingleOrDefaultAsync(c => c.Id == dataSetInput.ClientId) ??
                         throw new ZaldeTecException($"Client with ID {dataSetInput.ClientId} could not be found.");

            var workspaceDefaultStreamName = await _supersetLogic.GetWorkspaceDefaultStreamName();

            // Mapping from a fresh view model limits the DataSet to these five fields; type,
            // language, entity kind and stream name are then set by hand.
            var dataSet = _mapper.Map<DataSetViewModel, DataSet>(new DataSetViewModel
            {
                Name = dataSetInput.Name,
                Sql = dataSetInput.Sql,
                DataSourceId = dataSetInput.DataSourceId,
                PollingInterval = dataSetInput.PollingInterval,
                IsUserProvided = dataSetInput.IsUserProvided
            });
            dataSet.Parameters = classicParameters;
            dataSet.Entity = (int)DataSetEntityEnumeration.Workspace;
            dataSet.Type = (int)dataSetInput.Type;
            dataSet.LanguageKey = dataSetInput.LanguageName;
            dataSet.StreamName = workspaceDefaultStreamName;

            // The same id is read twice: once without filtering to get the source row, and once
            // through the user's active-application filter, so an application the user cannot see
            // fails here even though it exists.
            var source = await _context.Applications.SingleOrDefaultAsync(a => a.Id == id)
                         ?? throw new ZaldeTecException($"Application with ID: {id} not found.");

            var query = _context.Applications.SelectActiveApplications(user);
            var workspace = await query.SingleOrDefaultAsync(a => a.Id == id)
                            ?? throw new ZaldeTecException($"Application with ID: {id} not found.");

            // A null query is stored as an empty string. Text that is not valid JSON is serialized
            // as a JSON string literal, so abc is stored as "abc" with the quotes, which makes the
            // stored value valid JSON either way.
            if (dataSetInput.DashboardQuery is null)
            {
                dataSetInput.DashboardQuery = string.Empty;
            }
            else
            {
                var isValidJson = QlikHelper.IsValidJsonString(dataSetInput.DashboardQuery);
                if (!isValidJson)
                {
                    dataSetInput.DashboardQuery = JsonSerializer.Serialize(dataSetInput.DashboardQuery);
                }
            }

            var applicationDataSet = _mapper.Map<DataSetViewModel, ApplicationDataSet>(dataSetInput);
            var space = (int)ApplicationSourceEnumeration.Space;

            applicationDataSet.DataSet = dataSet;

            // IsNewApp is true whenever the looked-up application is not itself a Space; for
            // example, copying from an existing Workspace row yields true.
            applicationDataSet.Application = new Models.Application
            {
                AppId = workspace.AppId,
                Name = RemoveDiacriticsForEntityNames(dataSetInput.Name),
                IsActive = workspace.IsActive,
                SourceAppId = source.AppId,
                IsNewApp = source.Source != space,
                Source = (int)ApplicationSourceEnumeration.Workspace,
                DashboardQuery = dataSetInput.DashboardQuery
            };

            // Adding the join entity adds the new DataSet and Application with it, and one
            // SaveChanges inserts all three rows.
            var savedApplicationDataSet = await _context.AddAsync(applicationDataSet, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // Role assignment runs after the save, so a role failure is only logged; the data
            // stays saved and the method still reports success.
            var assignRolesResult = await _userService.AssignFalconRolesByClientIdAsync(client.Id);

            if (assignRolesResult.IsError())
            {
                Log.Error(
                    $"There was a problem with updating roles. Message: {assignRolesResult.Exception?.Message}, Error: {assignRolesResult.ErrorCode}");
            }

            // The success payload is the tracked ApplicationDataSet, holding the values generated
            // by the save.
            return OperationResult.Success(savedApplicationDataSet.Entity);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message, ex);
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Creates an inactive Space application with a new independent data set, without touching any
    /// existing application.
    /// </summary>
    public async Task<IOperationResult> AddSourceWithNewDataSet
    (
        DataSetViewModel dataSetInput,
        ClaimsPrincipal user,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var dataSource = await _context.DataSources.SingleOrDefaultAsync(d => d.Id == dataSetInput.DataSourceId) ??
                             throw new ZaldeTecException($"DataSource with ID: {dataSetInput.DataSourceId} not found.");

            var classicParameters = new List<DataSetParameter>();
            if (dataSetInput.ClassicParameters is not null)
            {
                classicParameters = dataSetInput.ClassicParameters.Select(param => new DataSetParameter
                {
                    Name = param.Name, Value = param.Value,
                    Type = param.Type
                }).ToList();
            }

            var client = await _context.Clients.SingleOrDefaultAsync(c => c.Id == dataSetInput.ClientId) ??
                         throw new ZaldeTecException($"Client with ID {dataSetInput.ClientId} could not be found.");

            // The transaction starts only after the lookups succeed; if anything below throws
            // before the commit, disposing the uncommitted transaction rolls back the insert.
            await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);

            var dataSet = _mapper.Map<DataSetViewModel, DataSet>(new DataSetViewModel
            {
                Name = dataSetInput.Name,
                Sql = dataSetInput.Sql,
                DataSourceId = dataSetInput.DataSourceId,
                IsUserProvided = dataSetInput.IsUserProvided,
                PollingInterval = dataSetInput.PollingInterval
            });
            dataSet.Parameters = classicParameters;
            dataSet.Type = (int)dataSetInput.Type;
            dataSet.LanguageKey = dataSetInput.LanguageName;
            // Unlike the workspace path, no stream name is set here and the application gets no
            // AppId.
            dataSet.Entity = (int)DataSetEntityEnumeration.IndependentSource;

            var application = new Models.Application
            {
                Name = RemoveDiacriticsForEntityNames(dataSetInput.Name),
                IsActive = false,
                Source = (int)ApplicationSourceEnumeration.Space
            };

            if (dataSetInput.DashboardQuery is null)
            {
                dataSetInput.DashboardQuery = string.Empty;
            }
            else
            {
                var isValidJson = QlikHelper.IsValidJsonString(dataSetInput.DashboardQuery);
                if (!isValidJson)
                {
                    dataSetInput.DashboardQuery = JsonSerializer.Serialize(dataSetInput.DashboardQuery);
                }
            }

            var applicationDataSet = _mapper.Map<DataSetViewModel, ApplicationDataSet>(dataSetInput);
            applicationDataSet.DataSet = dataSet;
            applicationDataSet.Application = application;
            var savedApplicationDataSet = await _context.AddAsync(applicationDataSet, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // This call runs inside the open transaction, and its failure is logged without
            // blocking the commit.
            var assignRolesResult = await _userService.AssignFalconRolesByClientIdAsync(client.Id);

            if (assignRolesResult.IsError())
            {
                Log.Error(
                    $"There was a problem with updating roles. Message: {assignRolesResult.Exception?.Message}, Error: {assignRolesResult.ErrorCode}");
            }

            // Committing after the role step keeps the saved rows pending until role assignment
            // has returned.
            await transaction.CommitAsync(cancellationToken);
            return OperationResult.Success(savedApplicationDataSet.Entity);
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message, ex);
            return OperationResult.Error(ex);
        }
    }

    #endregion
}
