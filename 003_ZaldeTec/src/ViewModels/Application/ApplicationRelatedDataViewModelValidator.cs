/*
 * FluentValidation rules for related application data: both identifiers must be non-empty, and
 * both collections must be present, though they may be empty.
 */
using FluentValidation;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Проверяет корректность связанных данных приложения.
/// </summary>
public sealed class ApplicationRelatedDataViewModelValidator : AbstractValidator<ApplicationRelatedDataViewModel> {
    public ApplicationRelatedDataViewModelValidator() {
        RuleFor(x => x.ApplicationId).NotEmpty();
        RuleFor(x => x.DatasourceId).NotEmpty();
        RuleFor(x => x.DataSources).NotNull();
        RuleFor(x => x.DataSets).NotNull();
    }
}
