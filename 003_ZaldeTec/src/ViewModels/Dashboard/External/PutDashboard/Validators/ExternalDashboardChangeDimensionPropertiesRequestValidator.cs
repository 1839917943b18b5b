namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;

using FluentValidation;
using RequestModels;

/// <summary>
/// Classe de validation de la requête entrante pour la modification d'un dashboard ad hode.
/// </summary>
public sealed class ExternalDashboardChangeDimensionPropertiesRequestValidator
    : AbstractValidator<ExternalDashboardChangeDimensionPropertiesRequest>
{
    /// <summary>
    /// Initialise une nouvelle instance de <see cref="ExternalDashboardChangeDimensionPropertiesRequestValidator" />.
    /// </summary>
    public ExternalDashboardChangeDimensionPropertiesRequestValidator()
    {
        // Null and empty titles fail, but a whitespace-only title such as " " passes, since only
        // the exact empty string is compared.
        RuleFor(request => request.Title)
            .NotNull()
            .NotEqual(string.Empty);
    }
}
