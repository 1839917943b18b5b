using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.ETL.LoadScheduler;

public sealed class DataSetLoadScheduler : EtlTableLoadScheduler
{
    /// <summary>
    /// The inherited EtlTableId is reused as this link's foreign key, so it holds the data set id.
    /// </summary>
    [ForeignKey(nameof(EtlTableLoadScheduler.EtlTableId))]
    public DataSet DataSet { get; set; } = null!;

    /// <summary>
    /// Идентификатор инкриментрального источника
    /// </summary>
    public IncrementalTransferMode? IncrementalType { get; set; }

    /// <summary>
    /// Id поля, по которму происходит инкремент
    /// </summary>
    public int? IncrementalFieldId { get; set; }

    /// <summary>
    /// Смещение инкремента
    /// </summary>
    public int? IncrementalFieldOffset { get; set; }
}
