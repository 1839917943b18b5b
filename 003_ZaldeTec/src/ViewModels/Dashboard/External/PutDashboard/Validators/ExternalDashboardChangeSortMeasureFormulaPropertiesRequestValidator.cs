namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;

using Core.Enums.External;
using FluentValidation;
using RequestModels;

/// <summary>
/// Classe de validation de la requête entrante pour une propriété de type mesure avec axe de tri.
/// </summary>
public sealed class ExternalDashboardChangeSortMeasureFormulaPropertiesRequestValidator
    : AbstractValidator<ExternalDashboardChangeSortMeasureFormulaPropertiesRequest>
{
    /// <summary>
    /// Initialise une nouvelle instance de <see cref="ExternalDashboardChangeSortMeasureFormulaPropertiesRequestValidator" />.
    /// </summary>
    public ExternalDashboardChangeSortMeasureFormulaPropertiesRequestValidator()
    {
        // Rejects numeric values that match no defined member of the sort type enum.
        RuleFor(request => request.SortType)
            .IsInEnum();

        // This validator accepts only measure properties; a dimension type fails.
        RuleFor(request => request.Type)
            .Equal(ExternalTypePropertiesValue.formula);
    }
}
