/*
 * Value-type record pairing a resource type and id with a subject type and id, plus optional
 * allowed operations.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.DTOs.RulesDTOs;

public record struct ParamsSearchingAssociatedRulesDto(
    ResourceType ResourceType,
    string ResourceId,
    AuditSubjectType SubjectType,
    string SubjectId,
    IEnumerable<AllowOperationType>? AllowOperations = null);
