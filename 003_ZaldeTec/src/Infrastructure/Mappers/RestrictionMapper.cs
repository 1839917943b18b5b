/*
 * Converts restrictions between the request view model, the repository model, the entity and two
 * response view models. Outbound mappings flatten the related application through null-conditional
 * access, so an unloaded application gives default values instead of an exception. Inbound mapping
 * copies only the six editable fields through one private routine, which either fills a new
 * repository model or overwrites a given one.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Restrictions;

namespace ZaldeTec.Infrastructure.Mappers;

public static class RestrictionMapper
{
    public static RestrictionResponseViewModel MapToRestrictionResponseViewModel(this RestrictionRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // The short response leaves out the application name, the directory and the audit fields
        // that the extended variants add.
        return new RestrictionResponseViewModel
        {
            ApplicationId = source.Application?.ExternalId ?? default,
            Name = source.Name,
            Description = source.Description,
            IsEnabled = source.IsEnabled,
            UserFilter = source.UserFilter,
            RlsFilter = source.RlsFilter,
            OmitFilter = source.OmitFilter,
            Id = source.Id
        };
    }

    /// <summary>
    /// Produces the same output as the overload for the Restriction entity below, so keep the two
    /// in step when a field is added.
    /// </summary>
    public static RestrictionExtendedResponseViewModel MapToRestrictionExtendedResponseViewModel(this RestrictionRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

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
            ApplicationName = source.Application?.Name,
            DateCreated = source.DateCreated,
            CreatedBy = source.CreatedBy,
            DateModified = source.DateModified,
            ModifiedBy = source.ModifiedBy
        };
    }

    public static RestrictionExtendedResponseViewModel MapToRestrictionExtendedResponseViewModel(this Restriction source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // When no application is loaded, ApplicationId and DirectoryId fall back to default and 0,
        // and the names become null.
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
            ApplicationName = source.Application?.Name,
            DateCreated = source.DateCreated,
            CreatedBy = source.CreatedBy,
            DateModified = source.DateModified,
            ModifiedBy = source.ModifiedBy
        };
    }

    public static RestrictionRepositoryModel MapToRestriction(this RestrictionRequestViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A null destination makes the private routine create a fresh model, and this routine does
        // not set its Id, application or audit values.
        return source.MapToRestriction(null);
    }

    /// <summary>
    /// Overwrites only the editable fields on the given destination and returns that same instance;
    /// its Id and audit values stay as they were.
    /// </summary>
    public static RestrictionRepositoryModel Map(this RestrictionRequestViewModel source, RestrictionRepositoryModel destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        return source.MapToRestriction(destination);
    }

    private static RestrictionRepositoryModel MapToRestriction(this RestrictionRequestViewModel source, RestrictionRepositoryModel? destination)
    {
        // A null destination means a new model; otherwise the caller's object is changed in place.
        var result = destination ?? new RestrictionRepositoryModel();
        result.Name = source.Name;
        result.Description = source.Description;
        result.IsEnabled = source.IsEnabled;
        result.UserFilter = source.UserFilter;
        result.RlsFilter = source.RlsFilter;
        result.OmitFilter = source.OmitFilter;
        return result;
    }
}
