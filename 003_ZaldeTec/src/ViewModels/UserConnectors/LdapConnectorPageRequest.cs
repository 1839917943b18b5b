using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors;

/// <summary>
/// Request type for paged, sorted, filtered and text-searched lists of LDAP connectors, typed over
/// the query model, filter and ordering it works with.
/// </summary>
public sealed record LdapConnectorPageRequest : IFullRequest<LdapConnectorQueryModel, LdapConnectorFilter,
    LdapConnectorOrdering> {
    /// <summary>
    /// Every argument may be null and is stored exactly as given; no defaults are applied here.
    /// </summary>
    public LdapConnectorPageRequest(int? PageNumber, int? PageSize, string? SearchText, LdapConnectorOrdering[]? Sort,
        LdapConnectorFilter? Filters) {
        // The parameters share the property names, so "this." is required; without it each
        // parameter would be assigned to itself and the properties would stay null.
        this.PageNumber = PageNumber;
        this.PageSize = PageSize;
        this.SearchText = SearchText;
        this.Sort = Sort;
        this.Filters = Filters;
    }

    /// <summary>
    ///     Gets or sets the page number.
    /// </summary>
    /// <remarks>If not set, it means that pagination is not required, any HTTP request will return all results</remarks>
    /// <value>The page number.</value>
    public int? PageNumber { get; init; }

    /// <summary>
    ///     Gets or sets the size of the page.
    /// </summary>
    /// <remarks>This is the maximum number of records that will be displayed on each Web Api response</remarks>
    /// <value>The size of the page.</value>
    public int? PageSize { get; init; }

    /// <summary>
    ///     Gets or sets the search text.
    /// </summary>
    /// <remarks>The input that is used on the search box, if any. Its meaning is defined by the specific controller</remarks>
    /// <value>The search text.</value>
    public string? SearchText { get; init; }

    /// <summary>
    ///     Gets or sets the sort.
    /// </summary>
    /// <remarks>Takes the user requested order of fetching records from the DataSource</remarks>
    /// <value>The sort.</value>
    public LdapConnectorOrdering[]? Sort { get; init; }

    /// <summary>
    ///     Gets or sets the filters.
    /// </summary>
    /// <remarks>
    ///     Allows for filtering on multiple properties of the selected Query Model,
    ///     each with its defined filtering requirements
    /// </remarks>
    /// <value>The filters.</value>
    public LdapConnectorFilter? Filters { get; init; }

    /// <summary>
    ///     Gets the search properties.
    /// </summary>
    /// <remarks>
    ///     Defines the list of properties upon which the SearchText will be evaluated at runtime. These
    ///     properties are typically used by the Web Api Controller to filter an IQueryable of TViewModel or TEntity
    ///     depending on the selected Query Mode.
    /// </remarks>
    /// <returns>A list of Expressions for both methods EF Query and LQ2E</returns>
    public IEnumerable<Expression<Func<LdapConnectorQueryModel, string>>> GetSearchProperties() {
        // SearchText is matched against the connector name only, not server, user or search base.
        // A newly searchable column needs its own string-typed expression here.
        return this.Props(
            x => x.ConnectorName
        );
    }
}
