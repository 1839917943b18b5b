using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.RulesDTOs;

/// <summary>
/// A security rule associated with a resource.
/// </summary>
/// <param name="RuleId">Id of the rule.</param>
/// <param name="Name">Name of the rule.</param>
/// <param name="IsAllow">Whether the rule allows (true) or denies (false) its operations.</param>
/// <param name="AllowOperations">Operations of the rule.</param>
/// <param name="IsDefault">Whether the rule is one of the resource's default rules.</param>
/// <param name="AllowOperationsDefault">Operations the resource allows by default for the rule;
/// null when the rule is not a default rule of the resource.</param>
public sealed record RuleAssociatedShortDto(
    int RuleId,
    string Name,
    bool IsAllow,
    HashSet<AllowOperationType> AllowOperations,
    bool IsDefault,
    HashSet<AllowOperationType>? AllowOperationsDefault);
