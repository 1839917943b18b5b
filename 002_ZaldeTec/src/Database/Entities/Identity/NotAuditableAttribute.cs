/*
 * Marker attribute with no members; code that reads it decides its effect.
 */
namespace ZaldeTec.Database.Entities.Identity;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
public sealed class NotAuditableAttribute : Attribute
{
}
