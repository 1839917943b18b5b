/*
 * FluentValidation rules for the admin relationship request. Each rule adds its own error, so one
 * request can report several failures at once.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Relations.External.Admin.PostModelRelationship;

public sealed class ExternalAdminModelRelationshipRequestValidator : AbstractValidator<ExternalAdminModelRelationshipRequest>
{
    public ExternalAdminModelRelationshipRequestValidator()
    {
        RuleFor(request => request.ApplicationId).NotEmpty();
        RuleFor(request => request.RelationType).IsInEnum();
        // On an int, NotEmpty rejects 0. Because the NotEqual checks are paired, equal ids fail
        // twice: LeftFieldId 7 with RightFieldId 7 gives one error here and one from the next
        // rule.
        RuleFor(request => request.LeftFieldId).NotEmpty().NotEqual(request => request.RightFieldId);
        RuleFor(request => request.RightFieldId).NotEmpty().NotEqual(request => request.LeftFieldId);
        RuleFor(request => request.LeftDataSetId).NotEmpty().NotEqual(request => request.RightDataSetId);
        RuleFor(request => request.RightDataSetId).NotEmpty().NotEqual(request => request.LeftDataSetId);
    }
}
