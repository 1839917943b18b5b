using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

public record DimensionDataConfigItemProperties : AbstractFieldDataConfigItemProperties,
    ITitle
{
    [property: JsonPropertyName("id")] public int? Id { get; set; }

    [property: JsonPropertyName("title")] public string? Title { get; set; }

    public bool IsDrillField { get; set; }
}

public sealed class DimensionDataConfigItemPropertiesValidator : AbstractValidator<DimensionDataConfigItemProperties>
{
    public DimensionDataConfigItemPropertiesValidator()
    {
        // Title must be present and non-empty; a whitespace-only title still passes.
        this.RuleFor(x => x.Title).NotNull().NotEqual(string.Empty);
    }
}

public class DimensionDataConfigItemPropertiesComparer : IEqualityComparer<DimensionDataConfigItemProperties>
{
    /// <summary>
    /// Equality ignores IsDrillField, so items differing only in that flag count as the same.
    /// </summary>
    public bool Equals(DimensionDataConfigItemProperties? x, DimensionDataConfigItemProperties? y)
    {
        // A null on either side, even both, compares unequal.
        if (x == null || y == null)
        {
            return false;
        }

        return x.DashboardItemFieldId == y.DashboardItemFieldId
               && x.Id == y.Id
               && string.Equals(x.Title, y.Title, StringComparison.Ordinal);
    }

    public int GetHashCode(DimensionDataConfigItemProperties obj)
    {
        // The multiply-add may overflow; unchecked lets it wrap instead of throwing.
        unchecked
        {
            const int HashingBase = 17;
            const int HashingMultiplier = 31;

            var hash = HashingBase;
            // A null id hashes like 0, which only causes a collision, not a mismatch with Equals.
            hash = (hash * HashingMultiplier) + obj.DashboardItemFieldId.GetValueOrDefault().GetHashCode();
            hash = (hash * HashingMultiplier) + obj.Id.GetValueOrDefault().GetHashCode();
            hash = (hash * HashingMultiplier) + (obj.Title?.GetHashCode(StringComparison.Ordinal) ?? 0);

            return hash;
        }
    }
}
