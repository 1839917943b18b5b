/*
 * Defines the flat record returned for each application in an external application list, and the
 * mapper that fills it from an internal view model. The mapper copies each property one to one.
 * Only access modifiers take a separate step, which turns a nullable internal modifier into the
 * external list-item modifier type. Nothing is validated or defaulted, so nullable source values
 * arrive as null in the response.
 */
using System;

namespace ZaldeTec.ViewModels.Application.External.GetApplications;

public sealed record ExternalApplicationListItemResponse
{
    public Guid Id { get; init; }
    public int OldId { get; init; }
    public Guid? OriginalId { get; init; }

    public string? Name { get; init; }
    public string? Description { get; init; }
    public string? Icon { get; init; }
    public ExternalApplicationListItemResourceModifierResponse? AccessModifiers { get; init; }
    public string? OwnerId { get; init; }
    public string? OwnerName { get; init; }
    public DateTime? DateCreated { get; init; }
    public DateTime? DateModified { get; init; }

    public bool UsedNewQueryBuilder { get; init; }
}

internal static class ExternalApplicationListItemResponseMapper
{
    /// <summary>
    /// The application itself must not be null, since its members are read without a check and a
    /// null argument throws NullReferenceException.
    /// </summary>
    internal static ExternalApplicationListItemResponse ToExternalApplicationListItemResponse(this ApplicationWithModifiersWithOldIdViewModel application)
    {
        return new ExternalApplicationListItemResponse()
        {
            Id = application.Id,
            OldId = application.OldId,
            OriginalId = application.OriginalId,
            Name = application.Name,
            Description = application.Description,
            Icon = application.Icon,
            AccessModifiers = ToExternalApplicationResourceModifierResponse(application.AccessModifiers),
            OwnerId = application.OwnerId,
            OwnerName = application.OwnerName,
            DateCreated = application.DateCreated,
            DateModified = application.DateModified,
            UsedNewQueryBuilder = application.UsedNewQueryBuilder,
        };
    }


    /// <summary>
    /// Declared with this but called with ordinary call syntax; being private, it serves only this
    /// mapper.
    /// </summary>
    private static ExternalApplicationListItemResourceModifierResponse? ToExternalApplicationResourceModifierResponse(
        this ResourceModifierViewModel? modifier)
    {
        // A missing modifier yields null rather than an object with default flags, so
        // AccessModifiers in the response can be null.
        if (modifier is not null)
        {
            return new ExternalApplicationListItemResourceModifierResponse()
            {
                Self = modifier.Self,
                Children = modifier.Children,
                Parent = modifier.Parent
            };
        }

        return null;
    }
}
