using System.ComponentModel.DataAnnotations;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Database.Entities.MetaInformation;

/// <summary>
/// Базовая метаинформация для всех типов полей DataSetTable
/// </summary>
public class DataSetBaseFieldMetaInformation
{
    /// <summary>
    /// Not abstract, so rows of this base type can exist next to subclass rows.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Required adds nothing on the int counts below; non-nullable value types are already required
    /// and default to 0.
    /// </summary>
    public int DataSetMetaInformationId { get; set; }

    public int EtlTableFieldId { get; set; }

    public DataSetMetaInformation? DataSetMetaInformation { get; set; }

    public EtlTableField? EtlTableField { get; set; }

    /// <summary>
    /// Количество уникальных значений в поле
    /// </summary>
    [Required]
    public int UniqueValuesCount { get; set; }

    /// <summary>
    /// Количество значений всего в поле
    /// </summary>
    [Required]
    public int ValuesCount { get; set; }

    /// <summary>
    /// Плотность данных в поле
    /// </summary>
    [Required]
    public int DataDensity { get; set; }
}
