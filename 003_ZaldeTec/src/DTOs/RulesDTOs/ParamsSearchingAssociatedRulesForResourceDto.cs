/*
 * Value-type record identifying one resource by its type and string id.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.RulesDTOs;

public record struct ParamsSearchingAssociatedRulesForResourceDto(ResourceType ResourceType, string ResourceId);
