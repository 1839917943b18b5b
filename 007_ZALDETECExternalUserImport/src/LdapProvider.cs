/*
 * Opens and binds LDAP connections, runs paged subtree searches over them, and turns each result
 * entry into an LdapEntryDto. ConnectAndBindAsync builds the connection through CreateConnection,
 * which sets the auth type, session options, SSL and StartTLS before any bind, and then binds with
 * a simple credential or GSSAPI. The caller puts that connection into a PaginationSearchRequest
 * for ExecutePaginationSearchRequest, which follows the paging cookie and maps entries through
 * MapEntry. DisconnectAsync stops TLS when the connector asked for it.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Enums;
using ZALDETEC.ExternalUserImport.Helpers;

namespace ZALDETEC.ExternalUserImport
{
    public sealed class LdapProvider : ILdapProvider
    {
        /// <summary>
        /// Sends the same request repeatedly, feeding each response's cookie back into the shared
        /// page control. It stops on an empty cookie, the page cap, the entry limit, or a response
        /// with no paging control. Whole pages are added before the limit check, so with PageSize
        /// 100 and SearchSizeLimit 250 the loop ends after the third page holding 300 entries.
        /// </summary>
        public PaginationSearchResult ExecutePaginationSearchRequest(
            PaginationSearchRequest paginationSearchRequest,
            CancellationToken cToken = default)
        {
            List<LdapEntryDto> results = [];

            PageResultRequestControl pageControl = new(paginationSearchRequest.PageSize);
            // DomainScope asks the server not to return referrals to other domains.
            SearchOptionsControl searchControl = new(SearchOption.DomainScope);

            // An empty attribute list asks the server for all user attributes of each entry.
            SearchRequest baseRequest = new(
                paginationSearchRequest.SearchBase,
                paginationSearchRequest.Filter,
                SearchScope.Subtree,
                []);
            // No server size limit: RFC 2696 servers (OpenLDAP) ignore paging when the size limit
            // is not above the page size, and fail with "size limit exceeded" past it. The entry
            // limit is SearchSizeLimit, checked below.
            baseRequest.Controls.Add(pageControl);
            baseRequest.Controls.Add(searchControl);

            // A null PageCount means no page cap, and a SearchSizeLimit of zero or less means no
            // entry cap.
            int? maxPages = paginationSearchRequest.PageCount;
            int hardLimit = paginationSearchRequest.SearchSizeLimit;
            int pages = 0;
            int total = 0;

            while (true)
            {
                cToken.ThrowIfCancellationRequested();

                // SendRequest blocks, so cancellation is only noticed between pages.
                SearchResponse response = (SearchResponse)paginationSearchRequest.Connection.SendRequest(baseRequest);

                if (response.Entries is not null && response.Entries.Count > 0)
                {
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        results.Add(MapEntry(entry));
                    }
                    total += response.Entries.Count;
                }

                PageResultResponseControl? pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (pageResponse is not null)
                {
                    // Writing the cookie onto the control already attached to baseRequest makes
                    // the next SendRequest continue where the server left off.
                    pageControl.Cookie = pageResponse.Cookie;
                    if (pageControl.Cookie is not null && pageControl.Cookie.Length == 0) break; // end
                    // Only pages that returned a non-empty cookie are counted toward PageCount.
                    pages++;
                    if (maxPages.HasValue && pages >= maxPages.Value) break;
                    if (hardLimit > 0 && total >= hardLimit) break;
                }
                else
                {
                    // A response without the paging control holds the whole result.
                    break;
                }
            }

            return new PaginationSearchResult { Entries = results.AsReadOnly() };
        }

        /// <summary>
        /// Runs synchronously and wraps the bound connection in a completed task. An unknown
        /// BindType throws before any bind, leaving the connection created and unbound.
        /// </summary>
        public async Task<LdapConnection> ConnectAndBindAsync(LdapUserConnector connector, CancellationToken cToken)
        {
            LdapConnection connection = CreateConnection(connector, cToken);

            switch (connector.BindType)
            {
                case LdapAuthType.Simple:
                    connection.Bind(CreateCredential(connector));
                    break;
                case LdapAuthType.GSSAPI:
                    // With no credential, the bind uses the identity of the running process.
                    connection.Bind();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(connector.BindType));
            }
            return await Task.FromResult(connection);

            // Note: StartTransportLayerSecurity cannot be called after the first Bind()/Search() operation
        }

        /// <summary>
        /// Only stops TLS and does not dispose the connection, which stays with the caller.
        /// </summary>
        public Task DisconnectAsync(DirectoryConnection connection, LdapUserConnector connector)
        {
            if (connector.IsTls && connection is LdapConnection ldapConn)
            {
                ldapConn.SessionOptions.StopTransportLayerSecurity();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// GSSAPI maps to Kerberos. Other bind types use Negotiate only on Windows against Active
        /// Directory, and Basic otherwise. Timeout is read as seconds.
        /// </summary>
        private static LdapConnection CreateConnection(LdapUserConnector connector, CancellationToken cToken)
        {
            cToken.ThrowIfCancellationRequested();

            // Create new LdapConnection
            LdapConnection connection = new(new LdapDirectoryIdentifier(connector.Server, connector.Port))
            {
                AuthType = connector.BindType == LdapAuthType.GSSAPI
                    ? AuthType.Kerberos
                    : OperatingSystem.IsWindows() && connector.IsActiveDirectory ? AuthType.Negotiate : AuthType.Basic,
                Timeout = TimeSpan.FromSeconds(connector.Timeout)
            };

            // Configure connection (!must be set before starting TLS or first Bind/Search)
            connection.SessionOptions.SecureSocketLayer = connector.IsSsl;
            connection.SessionOptions.ProtocolVersion = connector.ProtocolVersion;
            // Referrals returned by the server are not followed.
            connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

            LdapConnection result = connection;

            if (connector.IsSsl || connector.IsTls)
            {
                // Windows-only SSL certificate chain validation
                // Non-Windows doesn't honor this callback, so cert validation is strict
                if (OperatingSystem.IsWindows() && connector.IsSsl)
                {
                    // The certificate is accepted only if a chain can be built for it under the
                    // default X509Chain policy.
                    result.SessionOptions.VerifyServerCertificate = (_, certificate) => IsCertificateValid(certificate);
                }

                if (connector.IsTls)
                {
                    // Establish LDAP TLS handshake (has to happen before the first Bind()/Search())
                    result.SessionOptions.StartTransportLayerSecurity(null);
                }
            }

            return result;
        }

        private static bool IsCertificateValid(X509Certificate? certificate)
        {
            // A missing certificate is rejected.
            if (certificate is null) return false;
            using X509Certificate2 cert = new(certificate);
            using X509Chain chain = new();
            return chain.Build(cert);
        }

        private static NetworkCredential CreateCredential(LdapUserConnector connector)
        {
            // The login name comes from FormatLogin, and the password is passed unchanged.
            return new(FormatLogin(connector, connector.User), connector.Password);
        }

        private static string FormatLogin(LdapUserConnector connector, string userDn)
        {
            // For AD, prefer DOMAIN\sAMAccountName or UPN formats
            if (connector.IsActiveDirectory)
            {
                string? user = GetCnOrUser(userDn);
                return OperatingSystem.IsWindows() || string.IsNullOrEmpty(connector.Domain) || userDn.Contains("@" + connector.Domain, StringComparison.OrdinalIgnoreCase)
                    ? user
                    : connector.Domain + @"\" + user;
            }

            // For OpenLDAP, ensure DN is properly formatted
            DomainDnStruct dnStruct = LdapHelper.GetDomainDnStruct(connector.Domain);
            // The DN is passed to FormatForLdap only when it lacks the domain's DC string,
            // compared case-insensitively.
            return !userDn.ToUpper().Contains(dnStruct.ToDcString().ToUpper()) ? dnStruct.FormatForLdap(userDn) : userDn;
        }

        private static string? GetCnOrUser(string dn)
        {
            // A value with no "CN=", such as a UPN, is returned as is.
            if (!dn.Contains("CN=", StringComparison.OrdinalIgnoreCase)) return dn;
            int end = dn.IndexOf(',');
            // Takes the text from index 3 up to the first comma, so "CN=jdoe,OU=Users" gives
            // Substring(3, 4) = "jdoe".
            return dn.Substring(3, (end < 0 ? dn.Length : end) - 3);
        }

        /// <summary>
        /// Each attribute is read twice, once as strings and once as byte arrays. Either conversion
        /// may fail and be ignored, leaving that attribute out of only that dictionary. Keys are
        /// compared case-insensitively.
        /// </summary>
        private static LdapEntryDto MapEntry(SearchResultEntry entry)
        {
            Dictionary<string, IReadOnlyList<string>> attrs = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, IReadOnlyList<byte[]>> bin = new Dictionary<string, IReadOnlyList<byte[]>>(StringComparer.OrdinalIgnoreCase);

            foreach (string name in entry.Attributes.AttributeNames?.Cast<string>() ?? Enumerable.Empty<string>())
            {
                DirectoryAttribute? attr = entry.Attributes[name];
                if (attr == null) continue;
                try
                {
                    string[]? vals = attr.GetValues(typeof(string))?.Cast<string>().ToArray();
                    if (vals != null && vals.Length > 0) attrs[name] = Array.AsReadOnly(vals);
                }
                catch { }
                try
                {
                    // Each byte array is cloned so the DTO holds its own copies.
                    byte[][]? vals = attr.GetValues(typeof(byte[]))?.Cast<byte[]>().Select(v => (byte[])v.Clone()).ToArray();
                    if (vals != null && vals.Length > 0) bin[name] = Array.AsReadOnly(vals);
                }
                catch { }
            }

            return new LdapEntryDto
            {
                DistinguishedName = entry.DistinguishedName,
                Attributes = attrs,
                BinaryAttributes = bin
            };
        }
    }
}
