/*
 * Contract for opening a bound LDAP connection for a connector, running a paged search and closing
 * the connection. Because the connect result is nullable, callers must check for null before using
 * or disconnecting it.
 */
using System.DirectoryServices.Protocols;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZALDETEC.ExternalUserImport
{
    public interface ILdapProvider
    {
        IReadOnlyList<SearchResponse> ExecutePaginationSearchRequest(PaginationSearchRequest paginationSearchRequest,
           CancellationToken cToken);

        Task<LdapConnection?> ConnectAndBindAsync(LdapUserConnector connector, CancellationToken cToken);

        Task DisconnectAsync(LdapConnection connection, LdapUserConnector connector);
    }
}
