/*
 * Declares the LDAP operations a provider supplies: binding a connection from a connector's
 * settings, running paged searches and disconnecting. The LdapConnection returned by
 * ConnectAndBindAsync is a DirectoryConnection, so it can be passed back to DisconnectAsync.
 */
using System.DirectoryServices.Protocols;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.DTO;

namespace ZALDETEC.ExternalUserImport;

using System.Threading;
using System.Threading.Tasks;

public interface ILdapProvider
{
    Dto.PaginationSearchResult ExecutePaginationSearchRequest(Dto.PaginationSearchRequest paginationSearchRequest, CancellationToken cToken);
    Task<LdapConnection> ConnectAndBindAsync(LdapUserConnector connector, CancellationToken cToken);
    Task DisconnectAsync(DirectoryConnection connection, LdapUserConnector connector);
}
