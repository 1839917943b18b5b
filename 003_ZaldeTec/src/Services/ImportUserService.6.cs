/*
 * Runs a scheduled user import for one connector. It loads the connector and then takes one of two
 * paths. The lazy path collects the names of active users already linked to that connector and
 * asks the LDAP catalog to import only those. The other path fetches the connector's users through
 * GetLdapUsersByConnectorAsync. Both paths pass the fetched collection to
 * ImportCollectionDataAsync, which fills an ActiveDirectoryImportResultData. Failures are returned
 * as error or not-found results, cancellation is rethrown as OperationCanceledException, and
 * unexpected statuses raise ArgumentOutOfRangeException.
 */
using ZALDETEC.ExternalUserImport.SerializationTypes;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.SerializationTypes;

namespace ZaldeTec.Services
{
    public sealed partial class ImportUserService : IImportUserService
    {
        /// <summary>
        /// Entry point for a scheduled import by connector id; a connector lookup that reports
        /// NotFound or Exception is passed straight back as the matching result, before anything is
        /// logged as started.
        /// </summary>
        public async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersByTaskAsync(int connectorId, CancellationToken cToken)
        {
            var result = await _userConnectorService.GetConnectorByIdAsync(connectorId, cToken);
            LdapUserConnector? connector = null;

            switch (result.Status)
            {
                case StatusOperation.Success:
                    connector = result.Result;
                    break;
                case StatusOperation.Exception:
                    return OperationResult.Error<ActiveDirectoryImportResultData>(result.Exception);
                case StatusOperation.Aborted:
                    // Only a cancellation is rethrown here; an Aborted lookup carrying any other
                    // exception, or none, ends in ArgumentOutOfRangeException.
                    if (result.Exception is OperationCanceledException canceledException)
                        throw canceledException;

                    throw new ArgumentOutOfRangeException();
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<ActiveDirectoryImportResultData>();
                default:
                    throw new ArgumentOutOfRangeException();
            }

            _logger.LogInformation("Scheduled import was started for the connector ID \"{connectorId}\".", connectorId);

            ActiveDirectoryImportResultData importResultData = new();

            // Success is the only case that leaves the switch, so connector holds the lookup
            // result from here on.
            if (connector.UseLazyLoad) // use lazy load
            {
                var resultImport = await ImportLdapUsersByLazyConnectorAsync(connector, cToken);
                // An Aborted result without an OperationCanceledException leaves the switch and
                // reaches the log and throw below. Any unlisted status, such as NotFound from the
                // helper, does the same.
                switch (resultImport.Status)
                {
                    case StatusOperation.Success:
                        _logger.LogInformation("Scheduled import was completed for the connector ID = \"{connectorId}\".", connectorId);
                        return OperationResult.Success<ActiveDirectoryImportResultData>(resultImport.Result);
                    case StatusOperation.Exception:
                        _logger.LogError(resultImport.Exception, "Scheduled import for the connector ID \"{connectorId}\" failed.", connectorId);
                        return OperationResult.Error<ActiveDirectoryImportResultData>(resultImport.Exception);
                    case StatusOperation.Aborted:
                        if (resultImport.Exception is OperationCanceledException exception)
                        {
                            _logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Import aborted.", connectorId);
                            throw exception;
                        }
                        break;
                }

                _logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Unknown status: \"{status}\".", connectorId, resultImport.Status);
                throw new ArgumentOutOfRangeException();
            }
            else // use a different import algorithm
            {
                var resultGetEmulatedLdapUsers = await GetLdapUsersByConnectorAsync(connector, cToken);
                CollectionActiveDirectoryImportData? collectionActiveDirectoryImportData = null;
                switch (resultGetEmulatedLdapUsers.Status)
                {
                    case StatusOperation.Success:
                        collectionActiveDirectoryImportData = resultGetEmulatedLdapUsers.Result;
                        break;
                    case StatusOperation.Exception:
                        _logger.LogError(resultGetEmulatedLdapUsers.Exception, "Scheduled import for the connector ID \"{connectorId}\" failed.", connectorId);
                        return OperationResult.Error<ActiveDirectoryImportResultData>(resultGetEmulatedLdapUsers.Exception);
                    // The guard means an Aborted result whose exception is not a cancellation
                    // falls through to default and is logged as an unknown status.
                    case StatusOperation.Aborted when resultGetEmulatedLdapUsers.Exception is OperationCanceledException exception:
                        _logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Import aborted.", connectorId);
                        throw exception;
                    default:
                        _logger.LogError("Scheduled import for the connector ID \"{connectorId}\" failed. Unknown status: \"{status}\".", connectorId, resultGetEmulatedLdapUsers.Status);
                        throw new ArgumentOutOfRangeException();
                }

                // Checked after fetching and before writing, so a cancel requested during the
                // fetch stops the run before any user data is imported.
                cToken.ThrowIfCancellationRequested();

                // An empty fetch is reported as an Error wrapping EmptyDataImportLdapException,
                // not as an empty success.
                if (collectionActiveDirectoryImportData.IsEmpty())
                {
                    _logger.LogInformation("Scheduled import for the connector ID \"{connectorId}\" completed earlier. There are no enabled connectors for importing users.", connectorId);
                    return OperationResult.Error<ActiveDirectoryImportResultData>(new EmptyDataImportLdapException("The current connection and catalog does not contain data for importing users. Check the connection settings."));
                }

                // ImportCollectionDataAsync fills importResultData in place, and that same
                // instance is what the success result returns.
                await ImportCollectionDataAsync(collectionActiveDirectoryImportData, importResultData, cToken);

                _logger.LogInformation("Scheduled import was completed for the connector ID \"{connectorId}\".", connectorId);
                return OperationResult.Success<ActiveDirectoryImportResultData>(importResultData);
            }
        }
        /// <summary>
        /// Lazy import limited to users already tied to this connector. A null connector or one
        /// without UseLazyLoad yields NotFound, which ImportUsersByTaskAsync treats as an unknown
        /// status.
        /// </summary>
        private async Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUsersByLazyConnectorAsync(LdapUserConnector lazyConnector, CancellationToken cToken)
        {
            if (lazyConnector is null || !lazyConnector.UseLazyLoad)
                return OperationResult.NotFound<ActiveDirectoryImportResultData>();

            ActiveDirectoryImportResultData importResultData = new();
            try
            {
                // Collects the ids of users referenced by the connector, matching on the nested
                // Connector's Id rather than on the LdapUserConnector itself.
                var usersIds = await _dbContext.UserConnectorReferences
                    .Include(ucr => ucr.Connector)
                    .Where(ucr => ucr.Connector.Id == lazyConnector.Connector.Id)
                    .Select(ucr => ucr.UserId)
                    .ToListAsync(cToken);

                // Keeps only active users among those ids; EF Core translates the list Contains
                // into an IN filter, so an empty id list gives an empty name list.
                var usersNames = await _dbContext.Users
                    .Where(u => usersIds.Contains(u.Id) && u.IsActive)
                    .Select(u => u.UserName)
                    .ToListAsync(cToken);

                // The catalog call accepts several connectors, so this single connector is passed
                // as a one-element array together with the user names.
                var connectors = lazyConnector.ToArraySingleElement();
                var resultGetEmulatedLDAPUsers = await _ldapUserCatalog.ImportMultiLazyConnectorsAsync(connectors, usersNames, cToken);

                CollectionActiveDirectoryImportData? collectionActiveDirectoryImportData = null;
                switch (resultGetEmulatedLDAPUsers.Status)
                {
                    case StatusOperation.Success:
                        collectionActiveDirectoryImportData = resultGetEmulatedLDAPUsers.Result;
                        break;
                    case StatusOperation.Exception:
                        return OperationResult.Error<ActiveDirectoryImportResultData>(resultGetEmulatedLDAPUsers.Exception);
                    case StatusOperation.Aborted:
                        // A catalog abort becomes an Abort result with no exception attached, so
                        // the caller logs it as an unknown status and throws
                        // ArgumentOutOfRangeException.
                        return OperationResult.Abort<ActiveDirectoryImportResultData>();
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                if (collectionActiveDirectoryImportData.IsEmpty())
                {
                    return OperationResult.Error<ActiveDirectoryImportResultData>(new EmptyDataImportLdapException("The current connection and catalog does not contain data for importing users. Check the connection settings"));
                }

                await ImportCollectionDataAsync(collectionActiveDirectoryImportData, importResultData, cToken);
            }
            catch (Exception exc) when (exc is not OperationCanceledException)
            {
                // Any failure other than cancellation, including database query errors, becomes an
                // Error result, while OperationCanceledException escapes to the caller.
                return OperationResult.Error<ActiveDirectoryImportResultData>(exc);
            }
            // Reached only after ImportCollectionDataAsync has completed without throwing.
            return OperationResult.Success<ActiveDirectoryImportResultData>(importResultData);
        }
    }
}
