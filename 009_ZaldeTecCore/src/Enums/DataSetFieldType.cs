/*
 * Tells whether a data set field is a plain column (1) or a function (2).
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Enums;

public enum DataSetFieldType
{
    [Display(Name = "Column")]
    Column = 1,

    [Display(Name = "Function")]
    Function
}
