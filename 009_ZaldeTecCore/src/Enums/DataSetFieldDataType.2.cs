/*
 * Field data types numbered 1 to 8, so a zero or default value matches no member. Each Display
 * attribute gives a Name equal to the member name.
 */
using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Enums
{
    public enum DataSetFieldDataType
    {
        [Display(Name = "String")]
        String = 1,

        [Display(Name = "Numeric")]
        Numeric = 2,

        [Display(Name = "DateTime")]
        DateTime = 3,

        [Display(Name = "Date")]
        Date = 4,

        [Display(Name = "Time")]
        Time = 5,

        [Display(Name = "Decimal")]
        Decimal = 6,

        [Display(Name = "Boolean")]
        Boolean = 7,

        /// <summary>
        /// Дополнительное поле нумерации строк для сдвигов
        /// </summary>
        [Display(Name = "IndexColumn")]
        IndexColumn = 8
    }
}
