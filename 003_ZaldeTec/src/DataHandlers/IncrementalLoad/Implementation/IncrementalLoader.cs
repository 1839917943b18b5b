/*
 * Routes an incremental data transfer to one of three engines, chosen by the runtime type of the
 * supplied context. The loader keeps the source, target, database context, reloading logger and
 * field validator it receives, and passes them to a new engine created on every call. Before
 * choosing an engine, it rejects a default source dataset identifier and writes a start entry to
 * the reloading log. The engine's task is returned as it is and is not awaited here.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Services.Etl;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation;

public sealed class IncrementalLoader : IIncrementalLoader
{
    private readonly IIncrementalSource _incrementalSource;
    private readonly IIncrementalTarget _incrementalTarget;
    private readonly ZaldeTecDatabaseContext _zaldeTecDatabase;
    private readonly IEtlReloadingLogger _reloadingLogger;
    private readonly IValidator<DataSetField> _incrementalFieldValidator;

    public IncrementalLoader(
        IIncrementalSource incrementalSource,
        IIncrementalTarget incrementalTarget,
        ZaldeTecDatabaseContext zaldeTecDatabase,
        IEtlReloadingLogger reloadingLogger,
        IValidator<DataSetField> incrementalFieldValidator)
    {
        _incrementalSource = incrementalSource;
        _incrementalTarget = incrementalTarget;
        _zaldeTecDatabase = zaldeTecDatabase;
        _reloadingLogger = reloadingLogger;
        _incrementalFieldValidator = incrementalFieldValidator;
    }

    /// <summary>
    /// The method is not async, so the identifier check and the start log run at call time.
    /// Exceptions raised inside the engine surface only when the caller awaits the returned task.
    /// </summary>
    public Task StartIncrementalTransferAsync(
        IIncrementalContext context,
        CancellationToken cToken = default)
    {
        // A default SourceDataSetId throws here, before anything is logged.
        IdentifierArgumentCheckHelper.ThrowIfDefaultIdentifier(context.SourceDataSetId, IdentifierType.Dataset);

        _reloadingLogger.AddLog(
            ActionTypeDataTransfer.IncrementalTransferStart,
            $"Incremental transfer started (mode: {context.Mode})");

        // Arms are tested top to bottom and the first match wins, and only the two field-based
        // engines receive the validator. Any other context must be an IncrementalContext, or the
        // cast throws InvalidCastException.
        return context switch
        {
            IncrementalContextWithField fieldContext =>
                new IncrementalLoaderByFieldEngine(
                        _zaldeTecDatabase,
                        _incrementalSource,
                        _incrementalTarget,
                        _reloadingLogger,
                        _incrementalFieldValidator)
                    .ExecuteIncrementalTransferAsync(fieldContext, cToken),

            IncrementalContextWithFieldAndOffset offsetContext =>
                new IncrementalLoaderByOffsetEngine(
                        _zaldeTecDatabase,
                        _incrementalSource,
                        _incrementalTarget,
                        _reloadingLogger,
                        _incrementalFieldValidator)
                    .ExecuteIncrementalTransferAsync(offsetContext, cToken),

            _ =>
                new IncrementalLoaderSimpleEngine(
                        _zaldeTecDatabase,
                        _incrementalSource,
                        _incrementalTarget,
                        _reloadingLogger)
                    .ExecuteIncrementalTransferAsync((IncrementalContext)context, cToken)
        };
    }
}
