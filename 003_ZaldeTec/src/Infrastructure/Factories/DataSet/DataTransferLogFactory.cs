/*
 * Produces DataTransferLog entries for one ETL table and one transfer. The constructor captures
 * the transfer, user, optional job info and table ids once, and each Create call stamps them onto
 * a new entry with its own action and text.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Infrastructure.Factories.DataSet;

public sealed class DataTransferLogFactory
{
    private readonly string _transferId;
    private readonly string _userId;
    private readonly int? _dataTransferJobInfoId;
    private readonly int _etlTableId;

    public DataTransferLogFactory(EtlTable etlTable, string transferId, string userId, int? dataTransferJobInfoId = null)
    {
        _transferId = transferId;
        _userId = userId;
        _dataTransferJobInfoId = dataTransferJobInfoId;
        // Only the table's id is kept, read once when the factory is built.
        _etlTableId = etlTable.Id;
    }

    public DataTransferLog Create(ActionTypeDataTransfer actionType, string log)
    {
        // The action is stored as the enum value's name string.
        return new DataTransferLog()
        {
            TransferId = _transferId,
            DataTransferJobInfoId = _dataTransferJobInfoId,
            EtlTableId = _etlTableId,
            User = _userId,
            ActionType = actionType.ToString(),
            Log = log
        };
    }
}
