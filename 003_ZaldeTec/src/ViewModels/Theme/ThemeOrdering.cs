/*
 * Sort options for theme lists: each property holds a SortDirection for one UserThemeResponse
 * field, and GetOrdering hands the direction and field pairs to Bind as property sorts.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.ViewModels.Theme;

public sealed record ThemeOrdering : IQueryOrdering<UserThemeResponse>
{
    /// <summary>
    /// Fixed at None and excluded from JSON, so a client cannot set a default-first sort through
    /// this record.
    /// </summary>
    [JsonIgnore]
    public SortDirection IsDefault => SortDirection.None;

    public SortDirection Id { get ; set ; }
    public SortDirection Name { get ; set ; }
    public SortDirection Description { get ; set ; }

    public IEnumerable<PropertySort<UserThemeResponse>> GetOrdering()
    {
        return this.Bind(bindings =>
        {
            // The pairs are added in this order: default flag, name, id, description.
            bindings.Add (this.IsDefault , orderer => orderer.IsDefault);
            bindings.Add (this.Name , orderer => orderer.Name);
            bindings.Add (this.Id , orderer => orderer.Id);
            bindings.Add (this.Description , orderer => orderer.Description);
        });
    }
}
