/*
 * Chooses an incremental transfer strategy from the runtime type of the supplied context and hands
 * the work to a newly built engine. The engine shares the injected source, target, database
 * context and logger; only the field and offset engines also get the field validator. The start
 * entry is logged before the engine runs. The task returned is the engine's own, so its failures
 * reach the caller that awaits it.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DataHandlers.Exceptions;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.DataHandlers.QueryParameters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Etl;
using System.Diagnostics.Contracts;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation
{
    public sealed class IncrementalLoader : IIncrementalLoader
    {
        private readonly IIncrementalSource _incrementalSource;

        private readonly IIncrementalTarget _incrementalTarget;

        private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;

        private readonly IEtlReloadingLogger _reloadingLogger;
        
        private readonly IValidator<DataSetField> _incrementalFieldValidator;

        public IncrementalLoader(IIncrementalSource incrementalSource, IIncrementalTarget incrementalTarget, ZaldeTecDatabaseContext zaldeTecDatabase, IEtlReloadingLogger reloadingLogger, IValidator<DataSetField> incrementalFieldValidator)
        {
            _incrementalSource = incrementalSource;
            _incrementalTarget = incrementalTarget;
            _zaldeTecDatabase = zaldeTecDatabase;
            _reloadingLogger = reloadingLogger;
            _incrementalFieldValidator = incrementalFieldValidator;
        }

        public Task StartIncrementalTransferAsync(IIncrementalContext context, CancellationToken cToken = default)
        {
            // The source data set identifier is checked before the start entry is logged, so a
            // default identifier is rejected ahead of any logging or engine work.
            IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(context.SourceDataSetId, IdentifierType.DataSet, "context.SourceDataSetId", nameof(StartIncrementalTransferAsync));

            _reloadingLogger.AddLog(ActionTypeDataTransfer.IncrementalTransferStart, "Incremental transfer started");
            // A context with a field uses the field engine, and one with a field and offset uses
            // the offset engine. Any other context is cast to IncrementalContext for the simple
            // engine, which throws InvalidCastException if the context is not of that type. A new
            // engine is created on every call.
            return context switch
            {
                IncrementalContextWithField contextWithField => new IncrementalLoaderByFieldEngine(_zaldeTecDatabase, _incrementalSource, _incrementalTarget, _reloadingLogger, _incrementalFieldValidator).ExecuteIncrementalTransferAsync(contextWithField, cToken),
                IncrementalContextWithFieldAndOffset contextWithFieldAndOffset => new IncrementalLoaderByOffsetEngine(_zaldeTecDatabase, _incrementalSource, _incrementalTarget, _reloadingLogger, _incrementalFieldValidator).ExecuteIncrementalTransferAsync(contextWithFieldAndOffset, cToken),
                _ => new IncrementalLoaderSimpleEngine(_zaldeTecDatabase, _incrementalSource, _incrementalTarget, _reloadingLogger).ExecuteIncrementalTransferAsync((IncrementalContext)context, cToken),
            };
        }
    }
}
