/*
 * Source that generation draws from: layers (1) or a URL (2). Zero has no name, so a default value
 * matches neither.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Database.Models.DashboardItem.Geo;

public enum GenerationSourceType
{
    [Display(Name = "Слои", Description = "Слои")]
    Layers = 1,
        
    [Display(Name = "Url", Description = "Url")]
    Url = 2
}
