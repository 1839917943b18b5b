/*
 * Builds the sort order for the admin application list. Each SortDirection property is paired with
 * a key selector on AdminPageApplicationDto, and GetOrdering passes those pairs to the Bind
 * extension to produce PropertySort entries.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.ApplicationDTOs;

namespace ZaldeTec.ViewModels.Application;

public record AdminApplicationOrdering : IQueryOrdering<AdminPageApplicationDto>
{
    public SortDirection Id { get; set; }
    public SortDirection Name { get; set; }
    public SortDirection Description { get; set; }
    public SortDirection OwnerId { get; set; }
    public SortDirection OwnerName { get; set; }
    public SortDirection DirectoryName { get; set; }
    public SortDirection DatePublished { get; set; }
    public SortDirection DateCreated { get; set; }
    public SortDirection DateModified { get; set; }

    public IEnumerable<PropertySort<AdminPageApplicationDto>> GetOrdering()
    {
        return this.Bind(bindings =>
        {
            // Id sorts on ExternalId rather than on another key.
            bindings.Add(Id, x => x.ExternalId);
            // Text keys are trimmed and lower-cased so that case and padding do not split equal
            // values: " Alpha " and "alpha" both sort as "alpha". Blank or null text becomes null.
            bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.Name) ? null : x.Name.Trim().ToLower());
            bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.Description) ? null : x.Description.Trim().ToLower());
            bindings.Add(OwnerId, x => string.IsNullOrWhiteSpace(x.OwnerId) ? null : x.OwnerId.Trim().ToLower());
            bindings.Add(OwnerName, x => string.IsNullOrWhiteSpace(x.OwnerName) ? null : x.OwnerName.Trim().ToLower());
            bindings.Add(DirectoryName, x => string.IsNullOrWhiteSpace(x.DirectoryName) ? null : x.DirectoryName.Trim().ToLower());
            bindings.Add(DatePublished, x => x.DatePublished);
            bindings.Add(DateCreated, x => x.DateCreated);
            bindings.Add(DateModified, x => x.DateModified);
        });
    }
}
