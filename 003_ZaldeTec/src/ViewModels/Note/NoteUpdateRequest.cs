/*
 * Describes a note edit plus its FluentValidation rule set, which only insists that DateModified
 * is set.
 */
namespace ZaldeTec.ViewModels.Note
{
    using FluentValidation;
    public sealed record NoteUpdateRequest
    {
        public string? Message
        {
            get;
            set;
        }

        public DateTime DateModified
        {
            get;
            set;
        }

        public List<string>? Images
        {
            get;
            set;
        }
    }

    public sealed class NoteUpdateRequestValidator : AbstractValidator<NoteUpdateRequest>
    {
        public NoteUpdateRequestValidator()
        {
            // NotEmpty on a DateTime rejects default(DateTime), so an omitted timestamp fails
            // validation; Message and Images may be null.
            RuleFor(x => x.DateModified).NotEmpty();
        }
    }
}
