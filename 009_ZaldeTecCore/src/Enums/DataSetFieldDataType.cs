using System.ComponentModel.DataAnnotations;

namespace ZaldeTec.Core.Enums;

/// <summary>
/// Implicit values continue on from Numeric: DateTime is 3, Boolean 7 and IndexColumn 8, and 0
/// names no member.
/// </summary>
public enum DataSetFieldDataType
{
    [Display(Name = "String")]
    String = 1,

    [Display(Name = "Numeric")]
    Numeric = 2,

    [Display(Name = "DateTime")]
    DateTime,

    [Display(Name = "Date")]
    Date,

    [Display(Name = "Time")]
    Time,

    [Display(Name = "Decimal")]
    Decimal,

    [Display(Name = "Boolean")]
    Boolean,

    [Display(Name = "IndexColumn")]
    IndexColumn,

    /// <summary>
    /// A geographic data column; the application related data lists such fields after the others.
    /// Stored as 9, after IndexColumn.
    /// </summary>
    [Display(Name = "Geography")]
    Geography = 9,
}
