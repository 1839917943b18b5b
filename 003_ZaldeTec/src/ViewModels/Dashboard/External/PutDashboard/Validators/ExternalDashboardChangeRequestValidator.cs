namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;

using FluentValidation;

/// <summary>
/// Classe de validation de la requête entrante pour la modification d'un dashboard ad hode.
/// </summary>
public sealed class ExternalDashboardChangeRequestValidator
    : AbstractValidator<ExternalDashboardChangeRequest>
{
    /// <summary>
    /// Initialise une nouvelle instance de <see cref="ExternalDashboardChangeRequestValidator" />.
    /// </summary>
    public ExternalDashboardChangeRequestValidator()
    {
        // WithName reports failures under the JSON key application_id, matching what the caller
        // sent.
        RuleFor(request => request.ApplicationId)
            .NotNull()
            .WithName("application_id");

        // A null Element skips this child validator entirely; when present, its Name must be
        // non-null.
        RuleFor(request => request.Element)
            .SetValidator(new ExternalDashboardChangeElementRequestValidator());
    }
}
