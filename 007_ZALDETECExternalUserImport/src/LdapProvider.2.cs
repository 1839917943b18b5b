/*
 * Opens and binds LDAP connections from a connector's settings and runs paged subtree searches
 * over them. ConnectAndBindAsync gets a configured connection from CreateConnection, which sets
 * the auth type and session options and then calls ConfigureSecurity to start TLS when asked. It
 * then binds either with a credential built by FormatLogin or with no explicit credential.
 * ExecutePaginationSearchRequest resends one SearchRequest, feeding each page's cookie back in,
 * until the server or a limit ends it. DisconnectAsync stops the TLS session that
 * ConfigureSecurity started.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using System.Runtime.Versioning;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Enums;
using ZALDETEC.ExternalUserImport.Helpers;
using ZaldeTec.Core.Infrastructure.Extensions;

namespace ZALDETEC.ExternalUserImport;

public sealed class LdapProvider : ILdapProvider
{
    /// <summary>
    /// Returns every page's response in the order received, including pages with no entries.
    /// </summary>
    public IReadOnlyList<SearchResponse> ExecutePaginationSearchRequest(
        PaginationSearchRequest paginationSearchRequest, CancellationToken cToken = default)
    {
        var results = new List<SearchResponse>();

        var searchRequest = new SearchRequest(
            paginationSearchRequest.SearchBase,
            paginationSearchRequest.Filter,
            SearchScope.Subtree)
        {
            SizeLimit = paginationSearchRequest.PageSize
        };

        // This one control object is updated with each cookie, so resending the same searchRequest
        // asks the server for the next page.
        var pageResultRequestControl = new PageResultRequestControl(paginationSearchRequest.PageSize);
        var searchOptionsControl = new SearchOptionsControl(SearchOption.DomainScope);

        searchRequest.Controls.Add(pageResultRequestControl);
        searchRequest.Controls.Add(searchOptionsControl);

        // pageIndex is the number of pages already received. With PageCount 3, the check after the
        // third response sees 3 >= 3 and stops.
        int pageIndex = 1;
        int totalProcessedEntriesCount = 0;
        var pageCount = paginationSearchRequest.PageCount;
        var totalEntriesCountLimit = paginationSearchRequest.SearchSizeLimit;

        while (true)
        {
            cToken.CheckCancellationRequest();

            var response = (SearchResponse)paginationSearchRequest.Connection.SendRequest(searchRequest);
            results.Add(response);

            var responseControl = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();

            if (responseControl is not null)
            {
                pageResultRequestControl.Cookie = responseControl.Cookie;
            }

            // SearchSizeLimit is checked only after a whole page arrives, so it can be passed by
            // up to one page. With a limit of 250 and a page size of 100, the loop stops after the
            // third page, holding 300 entries.
            totalProcessedEntriesCount += response.Entries?.Count ?? 0;

            // A missing response control means the server is not paging. An empty cookie means it
            // has no more pages.
            if (responseControl is null ||
                pageResultRequestControl.Cookie.Length == 0 ||
                pageCount.HasValue && pageIndex >= pageCount.Value ||
                totalEntriesCountLimit > 0 && totalProcessedEntriesCount >= totalEntriesCountLimit)
            {
                break;
            }

            pageIndex++;
        }

        return results;
    }

    public Task<LdapConnection> ConnectAndBindAsync(LdapUserConnector connector, CancellationToken cToken)
    {
        var connection = CreateConnection(connector, cToken);

        switch (connector.BindType)
        {
            case LdapAuthType.Simple:
                connection.Bind(CreateCredential(connector));

                break;
            case LdapAuthType.GSSAPI:
                connection.Bind();

                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(connector.BindType));
        }

        return Task.FromResult(connection);
    }

    public Task DisconnectAsync(LdapConnection connection, LdapUserConnector connector)
    {
        // Only TLS is stopped here. The caller keeps the connection, and it is not disposed.
        if (connector.IsTls)
        {
            connection.SessionOptions.StopTransportLayerSecurity();
        }

        return Task.CompletedTask;
    }

    private static LdapConnection CreateConnection(LdapUserConnector connector, CancellationToken cToken)
    {
        cToken.ThrowIfCancellationRequested();

        var ldapDirectoryIdentifier = new LdapDirectoryIdentifier(connector.Server, connector.Port);

        // Kerberos is used for GSSAPI. NTLM is used only on Windows against Active Directory.
        // Every other case uses Basic, which is what Simple binds on other platforms rely on.
        var authType = connector.BindType is LdapAuthType.GSSAPI
            ? AuthType.Kerberos
            : OperatingSystem.IsWindows() && connector.IsActiveDirectory
                ? AuthType.Ntlm
                : AuthType.Basic;

        var connection = new LdapConnection(ldapDirectoryIdentifier)
        {
            AuthType = authType,
            Timeout = TimeSpan.FromSeconds(connector.Timeout)
        };

        connection.SessionOptions.SecureSocketLayer = connector.IsSsl;
        connection.SessionOptions.ProtocolVersion = connector.ProtocolVersion;
        // Referrals are not followed, so results come only from the server named by the connector.
        connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

        return ConfigureSecurity(connection, connector);
    }

    private static LdapConnection ConfigureSecurity(LdapConnection connection, LdapUserConnector connector)
    {
        // SSL is already set through SecureSocketLayer in CreateConnection, so only TLS needs
        // action here. StartTLS must happen before the bind in ConnectAndBindAsync.
        if (!connector.IsSsl && !connector.IsTls)
        {
            return connection;
        }

        if (connector.IsTls)
        {
            connection.SessionOptions.StartTransportLayerSecurity(null);
        }

        return connection;
    }

    private static NetworkCredential CreateCredential(LdapUserConnector connector) =>
        new(FormatLogin(connector, connector.User), connector.Password);

    private static string FormatLogin(LdapUserConnector connector, string userDn)
    {
        if (connector.IsActiveDirectory)
        {
            var extractedUserDn = GetCnOrUser(userDn);

            if (OperatingSystem.IsWindows() || string.IsNullOrEmpty(connector.Domain) ||
                userDn.Contains("@" + connector.Domain, StringComparison.OrdinalIgnoreCase))
            {
                return extractedUserDn;
            }

            return connector.Domain + @"\" + extractedUserDn;
        }

        var ldapDomain = LdapHelper.GetDomainDnStruct(connector.Domain);

        return userDn.ToUpper().Contains(ldapDomain.ToDcString().ToUpper())
            ? userDn
            : ldapDomain.FormatForLdap(userDn);
    }

    /// <summary>
    /// Takes the text from index 3 up to the first comma. For example, "CN=svc,OU=Users" gives
    /// "svc", and "CN=svc" gives "svc". A value without "CN=" is returned unchanged.
    /// </summary>
    private static string GetCnOrUser(string dn)
    {
        if (!dn.Contains("CN=", StringComparison.OrdinalIgnoreCase))
        {
            return dn;
        }

        var commaIndex = dn.IndexOf(',');

        return commaIndex < 0
            ? dn.Substring(3)
            : dn.Substring(3, commaIndex - 3);
    }
}
