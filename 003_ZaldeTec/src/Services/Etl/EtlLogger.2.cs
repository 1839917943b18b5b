/*
 * Queues transfer log rows for one reload in a database context and writes them in one save on
 * disposal, then disposes attached resources in attach order.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeTec.Services.Etl {
  public sealed class EtlLogger : IEtlReloadingLogger, IDisposable, IAttachDisposables {
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly EtlLoggerCreationArgs _loggerContext;
    private readonly String _reloadingIdString;
    /// <summary>
    /// Null when the dataset has no in-progress job; logs are then written with no job link.
    /// </summary>
    private readonly DataTransferJobInfo? _transferJobInfo;
    private readonly List<IDisposable> _disposables = new List<IDisposable>(1);

    public EtlLogger(ZaldeTecDatabaseContext dbContext, EtlLoggerCreationArgs loggerContext) {
      _dbContext = dbContext;
      _loggerContext = loggerContext;
      // Every entry from this logger shares this transfer id.
      _reloadingIdString = loggerContext.ReloadId.ToString();
      _transferJobInfo = dbContext.DataTransferJobInfos.FirstOrDefault(ji => ji.EtlTableId == loggerContext.DatasetId && ji.Status == DataTransferJobStatus.InProgress);
    }

    public void AddLog(ActionTypeDataTransfer actionType, string message, params object?[]? msgParameters) {
      // Composite formatting, e.g. "{0} rows" with 5 gives "5 rows".
      AddLog(actionType, String.Format(message, msgParameters));
    }

    public void AddLog(ActionTypeDataTransfer actionType, string message) {
      // Only tracks the entity; nothing is written until Dispose.
      _dbContext.DataTransferLogs.Add(new DataTransferLog {
        TransferId = _reloadingIdString,
        ActionType = actionType,
        User = _loggerContext.RunningUserId,
        EtlTableId = _loggerContext.DatasetId,
        DataTransferJobInfo = _transferJobInfo,
        Log = message
      });
    }

    public void AttachDisposables(params IDisposable[] disposables) {
      AttachDisposables(disposables.AsEnumerable());
    }

    public void AttachDisposables(IEnumerable<IDisposable> disposables) {
      _disposables.AddRange(disposables);
    }

    public void Dispose() {
      // Must run before the attached items are disposed, since the factory attaches this same
      // context and its scope.
      _dbContext.SaveChanges();
      foreach (var disposible in _disposables) {
        disposible.Dispose();
      }
    }
  }
}
