namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;

using FluentValidation;
using RequestModels;

/// <summary>
/// Classe de validation de la requête entrante pour la modification d'un élement du dashboard ad hode.
/// </summary>
public sealed class ExternalDashboardChangeElementRequestValidator
    : AbstractValidator<ExternalDashboardChangeElementRequest>
{
    /// <summary>
    /// Initialise une nouvelle instance de <see cref="ExternalDashboardChangeElementRequestValidator" />.
    /// </summary>
    public ExternalDashboardChangeElementRequestValidator()
    {
        // Only null is rejected; an empty name passes. WithName makes failures report the JSON key
        // "name" rather than the property name.
        RuleFor(request => request.Name)
            .NotNull()
            .WithName("name");
    }
}
