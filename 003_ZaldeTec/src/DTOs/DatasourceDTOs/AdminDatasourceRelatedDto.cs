/*
 * Holds a data source's identity, type, owner and timestamps as a RelatedEntities subtype. All
 * members except Description, OwnerName and UpdateDate are required, and only OwnerName stays
 * settable after initialization.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.DTOs.DatasourceDTOs;

public class AdminDataSourceRelatedDto : RelatedEntities
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required DataSourceType DataSourceType { get; init; }
    public string? OwnerName { get; set; }
    public required string OwnerId { get; init; }
    public required DateTime CreateDate { get; init; }
    public DateTime? UpdateDate { get; init; }
    public required int Category { get; init; }
}
