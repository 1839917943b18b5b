/*
 * Rejects relationships with an empty application id, an undefined relation type, zero ids, or
 * equal left and right ids.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Relations;

public sealed class RelationshipViewModelValidator : AbstractValidator<RelationshipViewModel>
{
    public RelationshipViewModelValidator()
    {
        RuleFor(x => x.ApplicationId).NotEmpty();
        RuleFor(x => x.RelationType).IsInEnum();
        // Both sides repeat each check, so LeftFieldId = RightFieldId = 5 reports two errors.
        RuleFor(x => x.LeftFieldId).NotEmpty()
            .NotEqual(rmv => rmv.RightFieldId);
        RuleFor(x => x.RightFieldId).NotEmpty()
            .NotEqual(rmv => rmv.LeftFieldId);
        RuleFor(x => x.LeftDataSetId).NotEmpty()
            .NotEqual(rmv => rmv.RightDataSetId);
        RuleFor(x => x.RightDataSetId).NotEmpty()
            .NotEqual(rmv => rmv.LeftDataSetId);
    }
}
