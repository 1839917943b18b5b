/*
 * Holds the criteria a caller can set when querying OpenID connectors, with one filter per column:
 * StringFilter for text columns, PropertyFilter<bool> for the two flags and PropertyFilter<int>
 * for the redirect delay. GetFilters passes a callback to the Bind extension, and that callback
 * pairs each filter with a selector on OpenIdConnectorQueryModel. The method returns the resulting
 * predicate expressions over the query model.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors;

public record OpenIdConnectorFilter : IQueryFilter<OpenIdConnectorQueryModel>
{
    #region Properties

    public StringFilter Name { get; set; }

    public StringFilter Description { get; set; }

    public PropertyFilter<bool> IsEnabled { get; set; }

    public StringFilter Url { get; set; }

    public PropertyFilter<bool> UseForceRedirect { get; set; }

    public StringFilter Icon { get; set; }

    public StringFilter Title { get; set; }

    public StringFilter ClientId { get; set; }

    public StringFilter ClientSecret { get; set; }

    public StringFilter Key { get; set; }

    public PropertyFilter<int> RedirectDelay { get; set; }

    public StringFilter RedirectUriHost { get; set; }

    #endregion

    #region Public Methods

    public IEnumerable<Expression<Func<OpenIdConnectorQueryModel, bool>>> GetFilters() => this.Bind(bindings =>
    {
        // Name, Description and IsEnabled drop the Connector prefix that the query model uses, so
        // they bind to ConnectorName, ConnectorDescription and ConnectorIsEnabled; the other
        // filters bind to query-model properties with the same name.
        bindings.Add(Name, x => x.ConnectorName);
        bindings.Add(Description, x => x.ConnectorDescription);
        bindings.Add(IsEnabled, x => x.ConnectorIsEnabled);
        bindings.Add(Url, x => x.Url);
        bindings.Add(UseForceRedirect, x => x.UseForceRedirect);
        bindings.Add(Icon, x => x.Icon);
        bindings.Add(Title, x => x.Title);
        bindings.Add(ClientId, x => x.ClientId);
        bindings.Add(ClientSecret, x => x.ClientSecret);
        bindings.Add(Key, x => x.Key);
        bindings.Add(RedirectDelay, x => x.RedirectDelay);
        bindings.Add(RedirectUriHost, x => x.RedirectUriHost);
    });

    #endregion
}
