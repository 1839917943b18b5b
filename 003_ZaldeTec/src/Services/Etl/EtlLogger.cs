/*
 * Records progress messages for one ETL data-transfer run as DataTransferLog rows in a database
 * context, and writes them to the database only when the logger is disposed. InitializeAsync is
 * the only way to create it: it looks up the DataTransferJobInfo for the dataset and binds it,
 * with the reload id, user and dataset, into every entry. AddLog only stages rows in the context.
 * Dispose or DisposeAsync saves the context, then disposes any attached objects in the order they
 * were attached. After disposal, AddLog and AttachDisposables throw ObjectDisposedException, and
 * further dispose calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Models.Enums;


namespace ZaldeTec.Services.Etl
{
    /// <summary>
    /// Logger for record Etl statistics and progress
    /// </summary>
    public sealed class EtlLogger : IEtlReloadingLogger, IDisposable, IAsyncDisposable, IAttachDisposables
    {
        // PRIVATE MEMBERS
        private readonly ZaldeTecDatabaseContext _dbContext;
        private readonly EtlLoggerCreationArgs _loggerContext;
        /// <summary>
        /// Objects whose lifetime is tied to the logger; they are disposed only after the staged
        /// logs have been saved.
        /// </summary>
        private readonly List<IDisposable> _disposables = new(1);
        /// <summary>
        /// Converted once so every entry reuses the same TransferId string.
        /// </summary>
        private readonly string _reloadingIdString;
        /// <summary>
        /// Null when no job row matches the dataset; entries are then staged without a job
        /// reference.
        /// </summary>
        private readonly DataTransferJobInfo _transferJobInfo;
        private bool _disposed;

        private EtlLogger(ZaldeTecDatabaseContext dbContext, EtlLoggerCreationArgs loggerContext, DataTransferJobInfo transferJobInfo)
        {
            ArgumentNullException.ThrowIfNull(dbContext);
            this._dbContext = dbContext;
            this._loggerContext = loggerContext;
            this._reloadingIdString = loggerContext.ReloadId.ToString();
            this._transferJobInfo = transferJobInfo;
        }

        public static async Task<EtlLogger> InitializeAsync(ZaldeTecDatabaseContext dbContext, EtlLoggerCreationArgs loggerContext, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(dbContext);
            // FirstOrDefaultAsync returns null rather than throwing when nothing matches; if
            // several rows match, which one is returned is not fixed without an ordering.
            var job = await dbContext.DataTransferJobInfos.FirstOrDefaultAsync(ji =>
                ji.EtlTableId == loggerContext.DatasetId, cancellationToken);
            return new EtlLogger(dbContext, loggerContext, job);
        }
        
        /// <summary>
        /// Adds log about Ds-loading process.
        /// </summary>
        /// <param name="actionType">ActionType of "Export to csv / Import to DB".</param>
        /// <param name="message">Message about current process.</param>
        /// <param name="msgParameters">Parameters for message.</param>
        public void AddLog(ActionTypeDataTransfer actionType, string message, params object[] msgParameters)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(EtlLogger));
            }

            // Placeholders are filled by string.Format, e.g. "Loaded {0} rows" with 42 gives
            // "Loaded 42 rows"; a placeholder index with no matching argument throws
            // FormatException before anything is staged.
            AddLog(actionType, string.Format(message, msgParameters));
        }

        public void AddLog(ActionTypeDataTransfer actionType, string message)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(EtlLogger));
            }
            // The row is only added to the change tracker; TimeStamp is the UTC time of this call,
            // not of the later save.
            _dbContext.DataTransferLogs.Add(new DataTransferLog()
                {
                    TransferId = _reloadingIdString,
                    TimeStamp = DateTime.UtcNow,
                    ActionType = actionType.ToString(),
                    User = _loggerContext.RunningUserId,
                    EtlTableId = this._loggerContext.DatasetId,
                    DataTransferJobInfo = _transferJobInfo,
                    Log = message,
                }
            );
        }
        
        #region Attaching disposables

        public void AttachDisposables(params IDisposable[] disposables)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(EtlLogger));
            }
            AttachDisposables(disposables.AsEnumerable());
        }

        public void AttachDisposables(IEnumerable<IDisposable> disposables)
        {
            if (this._disposed)
            {
                throw new ObjectDisposedException(nameof(EtlLogger));
            }
            // Duplicates are not filtered, so an object attached twice is disposed twice.
            _disposables.AddRange(disposables);
        }
        #endregion


        #region Dispose
        
        /// <summary>
        /// Saves the collected logs and disposes all attached members.
        /// NEVER FORGET TO DISPOSE logger when you are done.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Saves every pending change in the shared context, not only the log rows; if it
            // throws, attached objects are not disposed and the logger stays usable.
            _dbContext.SaveChanges();

            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }
            // Set only after the save and every disposal succeed, so a failure lets a later
            // Dispose call try again.
            _disposed = true;
        }
        
        public async ValueTask DisposeAsync()
        {
            if (_disposed)
            {
                return;
            }

            // Called without a cancellation token, so the save cannot be cancelled.
            await _dbContext.SaveChangesAsync();
            
            foreach (var disposable in _disposables)
            {
                 // Objects that support async disposal are awaited; all others fall back to the
                 // synchronous Dispose.
                 if (disposable is IAsyncDisposable asyncDisp)
                 {
                     await asyncDisp.DisposeAsync();
                 }
                 else
                 {
                     disposable.Dispose();
                 }
            }
            _disposed = true;
        }

        #endregion
    }
}
