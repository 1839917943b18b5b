using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.ViewModels.Rule;

/// <summary>
/// Asks which rules give the subject access to the resource; Modifiers holds one operation
/// description character per operation.
/// </summary>
public sealed record RulesAssociatedRequest
{
    public ResourceType ResourceType { get; init; }

    public required string ResourceId { get; init; }

    public AuditSubjectType SubjectType { get; init; }

    public required string SubjectId { get; init; }

    public string? Modifiers { get; init; }
}
