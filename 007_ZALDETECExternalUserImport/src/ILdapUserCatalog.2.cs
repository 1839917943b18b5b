/*
 * Contract for importing users through LDAP connectors, checking connections and authenticating
 * users against them. Each operation is asynchronous, returns an IOperationResult and takes an
 * optional cancellation token.
 */
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Core.Operations;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZALDETEC.ExternalUserImport
{
    public interface ILdapUserCatalog
    {
        #region Import Operations
        Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiConnectorsAsync(
           IEnumerable<LdapUserConnector> connectors,
           CancellationToken cToken = default);

        /// <summary>
        /// Returns the same import data type as ImportMultiConnectorsAsync and also takes a
        /// collection of user names.
        /// </summary>
        Task<IOperationResult<CollectionActiveDirectoryImportData>> ImportMultiLazyConnectorsAsync(
            IEnumerable<LdapUserConnector> connectors,
            IEnumerable<string> userNames,
            CancellationToken cToken = default);

        #endregion

        #region Auth Operations
        /// <summary>
        /// Returns a result with no value, only the outcome of the check.
        /// </summary>
        Task<IOperationResult> CheckConnectionAsync(LdapUserConnector connector, CancellationToken cToken = default);

        /// <summary>
        /// Works against a single connector, whereas the two lazy variants below take several
        /// connectors.
        /// </summary>
        Task<IOperationResult<LdapAuth>> AuthenticateAsync(LdapUserConnector connector, string userName, string password,
           CancellationToken cToken = default);

        Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(IEnumerable<LdapUserConnector> connectors, string userName,
            string password,
            CancellationToken cToken = default);

        /// <summary>
        /// Takes a user name but no password, unlike the other authentication methods.
        /// </summary>
        Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(IEnumerable<LdapUserConnector> connectors, string userName, 
            CancellationToken cToken = default);
        #endregion
    }
}
