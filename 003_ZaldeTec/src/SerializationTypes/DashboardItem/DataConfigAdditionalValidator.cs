/*
 * Checks each geo layer entry of a data config's additional settings with the geo layer validator.
 */
using FluentValidation;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.SerializationTypes.DashboardItem;
public sealed class DataConfigAdditionalValidator : AbstractValidator<DataConfigAdditional>
{
    public DataConfigAdditionalValidator()
    {
        RuleForEach(r => r.GeoLayers).SetValidator(new GeoMapVisualizationStructureItemValidator());
    }
}
