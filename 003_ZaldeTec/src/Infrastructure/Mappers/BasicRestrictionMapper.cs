/*
 * Maps restrictions to response view models and applies restriction requests to new or existing
 * Restriction objects. The two response mappings share the filter and status fields; the extended
 * one adds directory, application and audit details. Requests go through a private method that
 * copies the editable fields, reached either by creating with a null destination or by updating a
 * given one.
 */
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Restrictions;

namespace ZaldeTec.Infrastructure.Mappers;

public static class BasicRestrictionMapper
{
    public static RestrictionResponseViewModel MapToRestrictionResponseViewModel(this Restriction source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new RestrictionResponseViewModel
        {
            ApplicationId = source.Application?.ExternalId ?? default,
            Name = source.Name,
            Description = source.Description,
            IsEnabled = source.IsEnabled,
            UserFilter = source.UserFilter,
            RlsFilter = source.RlsFilter,
            OmitFilter = source.OmitFilter,
            Id = source.Id,
        };
    }

    public static RestrictionExtendedResponseViewModel MapToRestrictionExtendedResponseViewModel(this Restriction source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Application-derived fields tolerate a missing navigation. ApplicationId becomes the
        // default of its type, DirectoryId becomes 0, and DirectoryName and ApplicationName become
        // null.
        return new RestrictionExtendedResponseViewModel
        {
            ApplicationId = source.Application?.ExternalId ?? default,
            Name = source.Name,
            Description = source.Description,
            IsEnabled = source.IsEnabled,
            UserFilter = source.UserFilter,
            RlsFilter = source.RlsFilter,
            OmitFilter = source.OmitFilter,
            Id = source.Id,
            DirectoryName = source.Application?.Directory?.Name,
            DirectoryId = source.Application?.DirectoryId ?? 0,
            IsLocked = source.IsLocked,
            ApplicationName = source.Application?.Name,
            DateCreated = source.DateCreated,
            CreatedBy = source.CreatedBy,
            DateModified = source.DateModified,
            ModifiedBy = source.ModifiedBy,
        };
    }

    /// <summary>
    /// Passing null as the destination makes the private overload create a new Restriction.
    /// </summary>
    public static Restriction MapToRestriction(this RestrictionRequestViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return MapToRestriction(source, null);
    }

    /// <summary>
    /// Updates the destination in place and returns it. Id, the application link, the lock and the
    /// audit fields are left untouched, since the private overload writes only the six editable
    /// fields.
    /// </summary>
    public static Restriction Map(this RestrictionRequestViewModel source, Restriction destination)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(destination, nameof(destination));

        return MapToRestriction(source, destination);
    }

    /// <summary>
    /// Has no null check of its own because both public callers check source first.
    /// </summary>
    private static Restriction MapToRestriction(this RestrictionRequestViewModel source, Restriction? destination)
    {
        var restriction = destination ?? new Restriction();

        restriction.Name = source.Name;
        restriction.Description = source.Description;
        restriction.IsEnabled = source.IsEnabled;
        restriction.UserFilter = source.UserFilter;
        restriction.RlsFilter = source.RlsFilter;
        restriction.OmitFilter = source.OmitFilter;

        return restriction;
    }
}
