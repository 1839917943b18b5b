/*
 * Logger for ETL reloads that records messages tagged with an action type. It must be disposed,
 * either synchronously or asynchronously.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;
using System;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Services.Etl;

public interface IEtlReloadingLogger : IDisposable, IAsyncDisposable {
    /// <summary>
    /// Overload that takes format parameters along with the message.
    /// </summary>
    void AddLog(ActionTypeDataTransfer actionType, string message, params object[] msgParameters);
    void AddLog(ActionTypeDataTransfer actionType, string message);
}
