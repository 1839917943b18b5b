/*
 * Selects how a filter enters a query: as an expression (0) or as an IN subquery (1).
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

public enum FilterBehaviour
{
    [Display(Name = "Фильтр как выражение для фильтрации")]
    Expression = 0, 
        
    [Display(Name = "Фильтр как подзапрос (IN)")]
    SubQuery = 1
}
