/*
 * Success response for posting a relationship, adding nothing to BaseExternalSuccessResponse.
 */
using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Relations.External.Admin.PostModelRelationship;

public sealed record ExternalAdminModelRelationshipResponse : BaseExternalSuccessResponse;
