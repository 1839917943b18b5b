/*
 * Disposable log sink for ETL reload actions; messages can take format parameters.
 */
using ZaldeTec.Models.Enums;
using System;

namespace ZaldeTec.Services.Etl;

public interface IEtlReloadingLogger : IDisposable
{
    void AddLog(ActionTypeDataTransfer actionType, string message, params object[] msgParameters);

    void AddLog(ActionTypeDataTransfer actionType, string message);
}
