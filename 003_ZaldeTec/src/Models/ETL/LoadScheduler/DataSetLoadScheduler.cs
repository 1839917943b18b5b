/*
 * Load schedule for a data set, reusing the inherited EtlTableId as the foreign key to DataSet and
 * adding optional incremental-transfer settings.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZaldeTec.DataHandlers.Enums;

namespace ZaldeTec.Models.ETL.LoadScheduler;

public sealed class DataSetLoadScheduler : EtlTableLoadScheduler
{
    [ForeignKey(nameof(EtlTableId))]
    public DataSet DataSet { get; set; }

    /// <summary>
    /// The mode, field id and offset are all nullable, so a schedule may leave each of them unset.
    /// </summary>
    public IncrementalTransferMode? IncrementalType { get; set; }

    public int? IncrementalFieldId { get; set; }

    public int? IncrementalFieldOffset { get; set; }
}
