/*
 * Extension that turns an internal ModelRelationshipViewModel into the external response. It
 * copies the ids and IsSac directly and converts the relation type to the external enum.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.ViewModels.Relations.External.GetModelRelationships;

internal static class ExternalModelRelationshipResponseMapper
{
    internal static ExternalModelRelationshipResponse ToExternalModelRelationshipResponse(
        this ModelRelationshipViewModel relationship)
    {
        // A null RelationType stays null and is never converted. When a value is present, ToEnum
        // maps it into ExternalModelRelationshipType, the reverse of the admin request mapper.
        var externalModelRelationship = new ExternalModelRelationshipResponse
        {
            Id = relationship.Id,
            LeftDatasetId = relationship.LeftDatasetId,
            LeftFieldId = relationship.LeftFieldId,
            RightDatasetId = relationship.RightDatasetId,
            RightFieldId = relationship.RightFieldId,
            RelationType = relationship.RelationType.HasValue
                ? relationship.RelationType.Value.ToEnum<ExternalModelRelationshipType>()
                : null,
            IsSac = relationship.IsSac
        };
        return externalModelRelationship;
    }
}
