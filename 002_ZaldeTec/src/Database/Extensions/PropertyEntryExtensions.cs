using System.Reflection;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Database.Extensions;

/// <summary>
/// Which tracked properties go into the users audit log (AuditService.CreateLog).
/// </summary>
public static class PropertyEntryExtensions
{
    /// <summary>
    /// The annotation IdentityUserClaimConfiguration puts on the property that holds the audited
    /// entity's id.
    /// </summary>
    private const string AuditableIdKeyAnnotation = "AuditableIdKeyAttribute";

    /// <summary>
    /// Every property is audited unless its CLR member carries [NotAuditable].
    /// </summary>
    public static bool IsAuditable(this PropertyEntry property) =>
        property.Metadata.PropertyInfo?.GetCustomAttribute<NotAuditableAttribute>(inherit: true) is null
        && property.Metadata.FieldInfo?.GetCustomAttribute<NotAuditableAttribute>() is null;

    /// <summary>
    /// True for the property annotated as the id of the entity the change belongs to.
    /// </summary>
    public static bool IsEntityIdKey(this PropertyEntry property) =>
        property.Metadata.FindAnnotation(AuditableIdKeyAnnotation)?.Value is true;
}
