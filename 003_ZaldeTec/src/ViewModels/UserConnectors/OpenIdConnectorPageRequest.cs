/*
 * Defines the paged, sortable and filterable search request for OpenID connectors and the flat
 * model it is queried against. The request's nullable positional values carry paging, free-text
 * search, sort order and filters. The query model joins connector fields such as name, enabled
 * state and type with OpenID client, redirect and attribute-mapping data.
 */
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.ViewModels.UserConnectors
{
    public sealed record OpenIdConnectorPageRequest(int? PageNumber, int? PageSize, string? SearchText,
                                     OpenIdConnectorOrdering[]? Sort, OpenIdConnectorFilter? Filters)
                                     : IQuerySearchFilter<OpenIdConnectorQueryModel>, IQueryPaging
    {
        /// <summary>
        /// Only ConnectorName is offered as a text-search property. The cast makes Props, which is
        /// reached through the interface type, callable on this record.
        /// </summary>
        public IEnumerable<Expression<Func<OpenIdConnectorQueryModel, string>>> GetSearchProperties()
        {
            return ((IQuerySearchFilter<OpenIdConnectorQueryModel>)this)
                .Props(x => x.ConnectorName);
        }
    }

    /// <summary>
    /// Each row flattens one connector and its OpenID settings, so search and sort work over a
    /// single record type.
    /// </summary>
    public sealed record OpenIdConnectorQueryModel
    {
        public int Id { get; set; }

        public int ConnectorId { get; set; }

        public string ConnectorName { get; set; }

        public string ConnectorDescription { get; set; }

        public bool ConnectorIsEnabled { get; set; }

        public UserConnectorType ConnectorType { get; set; }

        public string Url { get; set; }

        public bool UseForceRedirect { get; set; }

        public string Icon { get; set; }

        public string Title { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Key { get; set; }

        public int RedirectDelay { get; set; }

        public string RedirectUriHost { get; set; }

        public Dictionary<string, string> EntryAttributes { get; set; }
    }
}
