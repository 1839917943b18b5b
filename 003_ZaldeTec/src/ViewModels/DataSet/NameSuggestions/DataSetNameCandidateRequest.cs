/*
 * Carries a candidate data-set name, with a FluentValidation validator that requires it.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.DataSet.NameSuggestions;

public record DataSetNameCandidateRequest(string Name);

public sealed class DataSetNameCandidateRequestValidator : AbstractValidator<DataSetNameCandidateRequest> {

    public DataSetNameCandidateRequestValidator() {
        // NotEmpty rejects null, empty and whitespace-only names.
        RuleFor(x => x.Name).NotNull().NotEmpty();
    }
}
