/*
 * Holds per-column sort directions for lists of OpenID connectors and turns them into sort keys on
 * OpenIdConnectorQueryModel. GetOrdering passes a callback to the Bind extension, and that
 * callback pairs each direction with a key selector. The method returns PropertySort entries built
 * from those pairs.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors;

public record OpenIdConnectorOrdering : IQueryOrdering<OpenIdConnectorQueryModel>
{
    #region Properties

    public SortDirection Name { get; set; }

    public SortDirection Description { get; set; }

    public SortDirection IsEnabled { get; set; }

    public SortDirection Url { get; set; }

    public SortDirection UseForceRedirect { get; set; }

    public SortDirection Icon { get; set; }

    public SortDirection Title { get; set; }

    public SortDirection ClientId { get; set; }

    public SortDirection ClientSecret { get; set; }

    public SortDirection Key { get; set; }

    public SortDirection RedirectDelay { get; set; }

    public SortDirection RedirectUriHost { get; set; }

    #endregion

    #region Public Methods

    public IEnumerable<PropertySort<OpenIdConnectorQueryModel>> GetOrdering()
    {
        return this.Bind(bindings =>
        {
            // Name and Description sort on trimmed, lower-cased text, so case and surrounding
            // spaces do not change the order. Null, empty or whitespace-only values become null,
            // so "  Main " and "main" share the key "main" and "   " sorts as a missing name.
            bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.ConnectorName) ? null : x.ConnectorName.Trim().ToLower());
            bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.ConnectorDescription) ? null : x.ConnectorDescription.Trim().ToLower());
            // Boolean and integer columns sort on their raw values.
            bindings.Add(IsEnabled, x => x.ConnectorIsEnabled);
            // The remaining text columns are trimmed but keep their case, so "Main" and "main" get
            // different keys.
            bindings.Add(Url, x => string.IsNullOrWhiteSpace(x.Url) ? null : x.Url.Trim());
            bindings.Add(UseForceRedirect, x => x.UseForceRedirect);
            bindings.Add(Icon, x => string.IsNullOrWhiteSpace(x.Icon) ? null : x.Icon.Trim());
            bindings.Add(Title, x => string.IsNullOrWhiteSpace(x.Title) ? null : x.Title.Trim());
            bindings.Add(ClientId, x => string.IsNullOrWhiteSpace(x.ClientId) ? null : x.ClientId.Trim());
            bindings.Add(ClientSecret, x => string.IsNullOrWhiteSpace(x.ClientSecret) ? null : x.ClientSecret.Trim());
            bindings.Add(Key, x => string.IsNullOrWhiteSpace(x.Key) ? null : x.Key.Trim());
            bindings.Add(RedirectDelay, x => x.RedirectDelay);
            bindings.Add(RedirectUriHost, x => string.IsNullOrWhiteSpace(x.RedirectUriHost) ? null : x.RedirectUriHost.Trim());
        });
    }

    #endregion
}
