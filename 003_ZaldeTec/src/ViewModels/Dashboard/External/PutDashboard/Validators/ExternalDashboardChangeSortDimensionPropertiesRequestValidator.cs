namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;

using Core.Enums.External;
using FluentValidation;
using RequestModels;

/// <summary>
/// Classe de validation de la requête entrante pour une propriété de type dimension avec axe de tri.
/// </summary>
public sealed class ExternalDashboardChangeSortDimensionPropertiesRequestValidator
    : AbstractValidator<ExternalDashboardChangeSortDimensionPropertiesRequest>
{
    /// <summary>
    /// Initialise une nouvelle instance de <see cref="ExternalDashboardChangeSortDimensionPropertiesRequestValidator" />.
    /// </summary>
    public ExternalDashboardChangeSortDimensionPropertiesRequestValidator()
    {
        // Runs the title rules on this same object, so a null or empty Title fails here as well as
        // the sort checks.
        RuleFor(request => request)
            .SetValidator(new ExternalDashboardChangeDimensionPropertiesRequestValidator());

        // Rejects numeric values that match no defined member of the sort type enum.
        RuleFor(request => request.SortType)
            .IsInEnum();

        // Requests typed as a measure fail here.
        RuleFor(request => request.Type)
            .Equal(ExternalTypePropertiesValue.field);
    }
}
