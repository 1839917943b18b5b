/*
 * Specializes the extended incremental loader engine for field-based contexts, handing the append
 * step to the incremental target along with the data set, result stream and streaming query taken
 * from the stream context.
 */
using FluentValidation;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Services.Etl;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines
{
    internal sealed class IncrementalLoaderByFieldEngine
        : ExtendedIncrementalLoaderEngine<IncrementalContextWithField>
    {
        /// <summary>
        /// Forwards every dependency unchanged to the base engine, and this class holds no state of
        /// its own.
        /// </summary>
        public IncrementalLoaderByFieldEngine(
            ZaldeTecDatabaseContext zaldeTecDatabase
            , IIncrementalSource incrementalSource
            , IIncrementalTarget incrementalTarget
            , IEtlReloadingLogger reloadingLogger
            , IValidator<DataSetField> incrementalFieldValidator
            )
            : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger, incrementalFieldValidator)
        {}

        protected override async Task<IncrementalDataAppendResult> AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context, CancellationToken cToken = default)
        {
            // Passes the cancellation token through to the target and returns the target's append
            // result unchanged.
            return await IncrementalTarget.AppendIncrementalDataStreamAsync(
                context.DataSetFieldInfo.DataSet
                , context.IncrementalStream.ResultStreaming
                , context.IncrementalStream.StreamingQuery
                , cToken
            );
        }
    }
}
