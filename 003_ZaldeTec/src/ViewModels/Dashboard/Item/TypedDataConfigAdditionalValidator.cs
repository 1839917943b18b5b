/*
 * Checks a typed data config by running the geo map structure validator on each element of
 * GeoLayers.
 */
using FluentValidation;

using ZaldeTec.Database.Models.DashboardItem.Geo;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class TypedDataConfigAdditionalValidator : AbstractValidator<TypedDataConfigAdditional>
{
    public TypedDataConfigAdditionalValidator()
    {
        RuleForEach(r => r.GeoLayers).SetValidator(new GeoMapVisualizationStructureItemValidator());
    }
}
