using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Services;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class ConditionalFormatHelper
    {
        /// <summary>
        /// Vracia conditional formats, v ktorých ponechá len targety s referenciou na existujúce polia alebo na global.
        /// Formáty, ktorým nezostane žiadny target, sa vynechajú.
        /// </summary>
        public static List<ConditionalFormatViewModel> ClearConditionalFormatsTargetRelated(IEnumerable<ConditionalFormatViewModel> models, IEnumerable<string> fieldFlatKeys)
        {
            // Null inputs count as empty and yield an empty list. With no field keys, every format
            // is dropped, even formats that only target global.
            var allModels = models?.ToList();
            var fieldKeys = fieldFlatKeys?.Select(ConditionalService.GetFlatDataKeyWithoutPrefix).ToHashSet(StringComparer.Ordinal);

            if (allModels.IsNullOrEmpty() || fieldKeys.IsNullOrEmpty())
            {
                // Nie je co rozhodovat / nie je kam filtrovat => vratime prazdny zoznam
                return new List<ConditionalFormatViewModel>();
            }

            var filtered = new List<ConditionalFormatViewModel>();

            foreach (var m in allModels)
            {
                // Ponechame targety na existujuce polia a reference na global
                if (!m.TargetRelated.IsNullOrEmpty())
                {
                    // A target is kept if its key is blank, is "global" (any case), or exactly
                    // matches a field key.
                    var keptTargets = m.TargetRelated.Where(target =>
                    {
                        var key = ConditionalService.GetFlatDataKeyWithoutPrefix(target.FieldKey);
                        return key.IsNullOrEmpty()
                            || key.Equals("global", StringComparison.OrdinalIgnoreCase)
                            || fieldKeys.Contains(key);
                    }).ToList();

                    // Vynechame CF, ak by po odčistení ostal zoznam cieľov prázdny
                    if (keptTargets.Any())
                    {
                        // This changes the passed-in model itself, not a copy.
                        m.TargetRelated = keptTargets;

                        filtered.Add(m);
                    }
                }
            }

            return filtered;
        }
    }
}
