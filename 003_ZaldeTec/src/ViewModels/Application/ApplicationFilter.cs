/*
 * Turns optional per-column filters from the admin application list into predicate expressions
 * over AdminPageApplicationDto. GetFilters pairs each filter property with the DTO member it tests
 * and leaves building the expressions to the Bind extension.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.ApplicationDTOs;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.Application;

public record ApplicationFilter : IQueryFilter<AdminPageApplicationDto>
{
    public StringFilter? Id { get; set; }

    public StringFilter? Name { get; set; }

    public StringFilter? Description { get; set; }

    public StringFilter? OwnerId { get; set; }

    public StringFilter? DirectoryName { get; set; }

    public StringFilter? OwnerName { get; set; }

    public NullableDateFilter? DatePublished { get; set; }

    /// <summary>
    /// DateCreated and DateModified are init-only, unlike the other filter properties, so they can
    /// be set only when the record is created.
    /// </summary>
    public NullableDateFilter? DateCreated { get; init; }

    public NullableDateFilter? DateModified { get; init; }

    public PropertyFilter<int>? DirectoryId { get; set; }

    public IEnumerable<Expression<Func<AdminPageApplicationDto, bool>>> GetFilters()
    {
        return this.Bind<AdminPageApplicationDto>(bindings =>
        {
            // The Id filter compares against the lower-cased string form of ExternalId. The other
            // text selectors pass the raw values, with no trimming or case change.
            bindings.Add<string>(Id, x => x.ExternalId.ToString().ToLower());
            bindings.Add<string>(Name, x => x.Name);
            bindings.Add<string>(Description, x => x.Description);
            bindings.Add<string>(OwnerId, x => x.OwnerId);
            bindings.Add<string>(OwnerName, x => x.OwnerName);
            bindings.Add<string>(DirectoryName, x => x.DirectoryName);
            bindings.Add<DateTime?>(DateCreated, x => x.DateCreated);
            bindings.Add<DateTime?>(DateModified, x => x.DateModified);
            bindings.Add<DateTime?>(DatePublished, x => x.DatePublished);
            bindings.Add<int>(DirectoryId, x => x.DirectoryId);
        });
    }
}
