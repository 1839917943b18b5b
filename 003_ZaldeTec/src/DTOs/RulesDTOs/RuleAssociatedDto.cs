/*
 * Sealed immutable record describing a rule with its flags and allowed operation types.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.RulesDTOs;

public sealed record RuleAssociatedDto(
    int Id,
    string Name,
    string Description,
    bool IsEnabled,
    bool IsSystem,
    IEnumerable<AllowOperationType> AllowOperations);
