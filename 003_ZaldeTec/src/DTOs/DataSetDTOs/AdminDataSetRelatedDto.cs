/*
 * Holds a data set's identity, owner, data source and ETL load state as a RelatedEntities subtype.
 * Required members must be set in the object initializer.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.DTOs.DataSetDTOs;

public sealed class AdminDataSetRelatedDto :RelatedEntities
{
    public required int Id { get; init; }
    public required string Name  { get; init; }
    public string? Description  { get; init; }
    public DateTime? DateModified  { get; init; }
    public required DateTime CreateDate  { get; init; }
    /// <summary>
    /// Unlike the init-only members, IsDirect, OwnerName and the three ETL fields stay settable, so
    /// they can be filled in after creation.
    /// </summary>
    public required bool IsDirect  { get; set; }
    public required int DataSourceId  { get; init; }
    public required string OwnerId  { get; init; }
    public string? OwnerName  { get; set; }
    public int? EtlLoadStatus  { get; set; }
    public DateTime? EtlLoadedDateTime  { get; set; }
    public DateTime? EtlPlanedDateTime  { get; set; }
    public required DataSourceType DataSourceType { get; init; }
}
