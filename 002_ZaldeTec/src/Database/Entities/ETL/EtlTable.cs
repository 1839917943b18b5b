using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.ETL;

/// <summary>
/// This class is abstract, so only concrete subclasses are stored. DataSource starts as null!, so
/// it stays null until it is assigned or loaded, and code must not read it before then.
/// </summary>
public abstract class EtlTable
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Навигационные свойства, указывает на источник данных
    /// </summary>
    public DataSource DataSource { get; set; } = null!;

    /// <summary>
    /// Where the table's dataset creation restriction comes from: inherited from the data source or
    /// chosen by the user (AddDatasetCreationRestrictionToDataSource fills it from the source).
    /// </summary>
    public DatasetCreationRestrictionOrigin DatasetCreationRestrictionOrigin { get; set; }

    /// <summary>
    /// Тип таблицы
    /// </summary>
    public EtlTableType Type { get; set; }

    /// <summary>
    /// Идентификатор владельца таблицы
    /// </summary>
    public string OwnerId { get; set; }

    /// <summary>
    /// Дата создания таблицы
    /// </summary>
    public DateTime CreateDate { get; set; }

    /// <summary>
    /// Дата, когда таблица была изменена в последний раз.
    /// </summary>
    public DateTime? DateModified { get; set; }

    /// <summary>
    /// Идентификатор пользователя, который изменил таблицу в последний раз.
    /// </summary>
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Информация о перемещении данных.
    /// </summary>
    public List<DataTransferJobInfo> DataTransferJobInfos { get; set; }
}
