using FluentValidation;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

/// <summary>
/// Checks a layer of a geo map: it needs a key and a known layer type.
/// </summary>
public sealed class GeoMapVisualizationStructureItemValidator : AbstractValidator<GeoMapVisualizationStructureItem>
{
    public GeoMapVisualizationStructureItemValidator()
    {
        RuleFor(x => x.Key).NotEmpty();
        RuleFor(x => x.StructureType).IsInEnum();
    }
}
