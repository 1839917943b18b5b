/*
 * Trims conditional formats down to the targets that still refer to one of the given fields,
 * matching keys with their prefix removed. Formats left with no targets are dropped.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Services;

namespace ZaldeTec.Infrastructure.Helpers;

public static class ConditionalFormatHelper
{
    public static List<ConditionalFormatViewModel> ClearConditionalFormatsTargetRelated(
        IEnumerable<ConditionalFormatViewModel>? models,
        IEnumerable<string>? fieldFlatKeys)
    {
        var conditionalFormatViewModels = models is not null 
            ? models.ToList() 
            : null;
        
        var fieldKeys = fieldFlatKeys is not null 
            ? fieldFlatKeys.Select(ConditionalService.GetFlatDataKeyWithoutPrefix).ToHashSet(StringComparer.Ordinal) 
            : null;

        // If either input is null or empty, the result is a new empty list, never null.
        if (conditionalFormatViewModels.IsNullOrEmpty() || fieldKeys.IsNullOrEmpty())
        {
            return new List<ConditionalFormatViewModel>();
        }

        List<ConditionalFormatViewModel> result = new List<ConditionalFormatViewModel>();

        foreach (var model in conditionalFormatViewModels)
        {
            // A format with no targets is never copied to the result.
            if (!model.TargetRelated.IsNullOrEmpty())
            {
                var filteredTargets = model.TargetRelated!.Where(target =>
                {
                    var targetKeyWithoutPrefix = ConditionalService.GetFlatDataKeyWithoutPrefix(target.FieldKey);

                    // A target keyed global, in any letter case, always survives. Other keys must
                    // match exactly, case included.
                    return targetKeyWithoutPrefix.Equals("global", StringComparison.OrdinalIgnoreCase)
                           || fieldKeys.Contains(targetKeyWithoutPrefix);
                }).ToList();

                if (filteredTargets.Any())
                {
                    // The model passed in is changed in place, so the caller's own instances also
                    // lose the filtered-out targets.
                    model.TargetRelated = filteredTargets;
                    result.Add(model);
                }
            }
        }

        return result;
    }
}
