/*
 * Separates plain columns (1) from function fields (2); zero matches neither.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Enums
{
    public enum DataSetFieldType
    {
        [Display(Name = "Column")]
        Column = 1,

        [Display(Name = "Function")]
        Function = 2
    }
}
