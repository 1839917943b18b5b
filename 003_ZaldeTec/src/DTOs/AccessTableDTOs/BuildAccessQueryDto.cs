/*
 * Bundles the user identity, reduction field, section table and schema for an access query.
 */
namespace ZaldeTec.DTOs.AccessTableDTOs;

public record BuildAccessQueryDto(string UserName, string ReductionField, int SectionTableId, string SchemaName, string UserEmail = null, IEnumerable<string> UserGroupsNames = null);
