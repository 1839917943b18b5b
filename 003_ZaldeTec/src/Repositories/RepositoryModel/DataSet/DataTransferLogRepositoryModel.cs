/*
 * Record for one data transfer log entry; TransferId is required, so each initializer must set it,
 * and only EtlTableId stays settable after creation.
 */
using System;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Repositories.RepositoryModel.DataSet;

public record DataTransferLogRepositoryModel
{
    public required string TransferId { get; init; }
    public int EtlTableId { get; set; }
    public DateTime TimeStamp { get; init; }
    public ActionTypeDataTransfer ActionType { get; init; }
    public string User { get; init; }
    public string Log { get; init; }
}
