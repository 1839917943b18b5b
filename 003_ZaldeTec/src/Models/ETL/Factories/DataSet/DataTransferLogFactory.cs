/*
 * Captures the transfer id, table id, user id and optional job info id once, then stamps them onto
 * each transfer log entry it creates.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;

namespace ZaldeTec.Models.ETL.Factories.DataSet;

public sealed class DataTransferLogFactory
{
    private readonly string _transferId;
    private readonly int _etlTableId;
    private readonly string _userId;
    private readonly int? _dataTransferJobInfoId;

    public DataTransferLogFactory(EtlTable etlTable, string transferId, string userId, int? dataTransferJobInfoId = null)
    {
        _transferId = transferId;
        // Only the table's id is read here, so etlTable must not be null.
        _etlTableId = etlTable.Id;
        _userId = userId;
        _dataTransferJobInfoId = dataTransferJobInfoId;
    }

    /// <summary>
    /// The action type is stored as its enum name string through ToString.
    /// </summary>
    public DataTransferLog Create(ActionTypeDataTransfer actionType, string log) =>
        new DataTransferLog
        {
            TransferId = _transferId,
            DataTransferJobInfoId = _dataTransferJobInfoId,
            EtlTableId = _etlTableId,
            User = _userId,
            ActionType = actionType.ToString(),
            Log = log
        };
}
