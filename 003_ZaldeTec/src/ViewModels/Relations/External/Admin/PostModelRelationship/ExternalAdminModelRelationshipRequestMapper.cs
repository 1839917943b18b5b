/*
 * Turns an admin request into a RelationshipViewModel, copying the application, field, dataset and
 * user ids unchanged.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;

namespace ZaldeTec.ViewModels.Relations.External.Admin.PostModelRelationship;

internal static class ExternalAdminModelRelationshipRequestMapper
{
    internal static RelationshipViewModel ToRelationshipViewModel(
        this ExternalAdminModelRelationshipRequest request)
    {
        // RelationType is the only value translated: ToEnum moves it from the external enum to
        // ModelRelationshipType. Every other value passes through as it is.
        return new RelationshipViewModel
        {
            ApplicationId = request.ApplicationId,
            LeftFieldId = request.LeftFieldId,
            RightFieldId = request.RightFieldId,
            RelationType = request.RelationType.ToEnum<ModelRelationshipType>(),
            LeftDataSetId = request.LeftDataSetId,
            RightDataSetId = request.RightDataSetId,
            UserId = request.UserId
        };
    }
}
