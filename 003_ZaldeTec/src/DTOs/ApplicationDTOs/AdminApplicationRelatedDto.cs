/*
 * Admin-side application record that inherits RelatedEntities. Its identity, owner and directory
 * fields must be given when the object is created, while the description and the three dates are
 * optional.
 */
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.DTOs.ApplicationDTOs;

public sealed class AdminApplicationRelatedDto : RelatedEntities
{
    public required int      Id            { get; init; }
    public required Guid     ExternalId    { get; init; }
    public required string   Name          { get; init; }
    public          string   Description   { get; init; }
    public required int      DirectoryId   { get; init; }
    public required string   OwnerId       { get; init; }
    /// <summary>
    /// OwnerName is the only property with a public setter, so it can be filled in after the rest
    /// of the object is built.
    /// </summary>
    public string            OwnerName     { get; set; }
    public          DateTime? DateCreated  { get; init; }
    public          DateTime? DateModified { get; init; }
    public          DateTime? DatePublished { get; init; }
}
