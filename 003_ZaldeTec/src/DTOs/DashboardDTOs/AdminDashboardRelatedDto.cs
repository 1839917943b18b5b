/*
 * Admin-side dashboard record that inherits RelatedEntities and ties a dashboard to its owner and
 * application. Everything except Description and OwnerName is required when the object is created,
 * and only OwnerName can change afterwards.
 */
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.DTOs.DashboardDTOs;

public sealed class AdminDashboardRelatedDto : RelatedEntities
{
    public required int    Id            { get; init; }
    public required string Name          { get; init; }
    public          string Description   { get; init; }
    public required bool   IsPublic      { get; init; }
    public required string OwnerId       { get; init; }
    public          string OwnerName     { get; set; }
    public required int    ApplicationId { get; init; }
}
