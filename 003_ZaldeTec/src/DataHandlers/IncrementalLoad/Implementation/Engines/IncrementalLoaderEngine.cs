/*
 * Runs an incremental load from a source into a dataset's warehouse table. The base engine loads
 * the dataset with its data source. The extended engine also checks the incremental field and
 * reads that field's current maximum from the target. A subclass hook may shift that maximum, and
 * the source stream is then opened with the resulting value. Both flows read the target's last
 * order index, wrap the source stream so new rows are numbered from the next index, and pass
 * everything to the subclass's append step. The offset engine replaces the tail of the table; the
 * simple engine appends the whole source stream with no field or value.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers.IncrementalLoad.Interfaces;
using ZaldeTec.DataHandlers.IncrementalLoad.POCO;
using ZaldeTec.Exceptions.IncrementalLoading;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Services.Etl;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.DataHandlers.IncrementalLoad.Implementation.Engines;

/// <summary>
/// Based Engine
/// </summary>
internal abstract class BaseIncrementalLoaderEngine<T> : IIncrementalLoaderEngine<T>
    where T : IIncrementalContext
{
    /// <summary>
    /// Database context used by derived engines to look up the DataSet and its fields by the ids
    /// carried in the incremental context.
    /// </summary>
    protected readonly ZaldeTecDatabaseContext ZaldeTecDatabase;
    protected readonly IIncrementalSource IncrementalSource;
    protected readonly IIncrementalTarget IncrementalTarget;
    protected readonly IEtlReloadingLogger ReloadingLogger;

    protected BaseIncrementalLoaderEngine(
        ZaldeTecDatabaseContext zaldeTecDatabase,
        IIncrementalSource incrementalSource,
        IIncrementalTarget incrementalTarget,
        IEtlReloadingLogger reloadingLogger)
    {
        ZaldeTecDatabase = zaldeTecDatabase;
        IncrementalSource = incrementalSource;
        IncrementalTarget = incrementalTarget;
        ReloadingLogger = reloadingLogger;
    }

    public abstract Task ExecuteIncrementalTransferAsync(T incrementalContext, CancellationToken cToken = default);

    protected abstract Task<IncrementalDataAppendResult> AppendIncrementalDataStreamAsync(
        IncrementalDataStreamContext context, CancellationToken cToken = default);

    /// <summary>
    /// Loads the dataset with its DataSource included, because later steps read the source's name
    /// (and the target checks its category). A missing id raises KeyNotFoundException; nothing
    /// beyond existence is checked here.
    /// </summary>
    protected async Task<DataSet> ValidateDataSetAsync(IIncrementalContext incrementalContext, CancellationToken cToken = default)
    {
        // загружаем информацию о выгружаемом наборе
        var dataSet = await ZaldeTecDatabase.DataSets.Include(ds => ds.DataSource)
                          .FirstOrDefaultAsync(ds => ds.Id == incrementalContext.SourceDataSetId, cToken) ??
                      throw new KeyNotFoundException($"Cannot find dataset with id = {incrementalContext.SourceDataSetId}");

        return dataSet;
    }
}

/// <summary>
/// Расширенная версия движка - добавляет возможности для инкрементальной загрузки по инкрементальным полям
/// Особенность расширенного движка в возможности торговать объемом загружаемых данных / актуальностью данных в DWH
/// </summary>
internal abstract class ExtendedIncrementalLoaderEngine<T> : BaseIncrementalLoaderEngine<T>
    where T : IIncrementalCombineContext
{
    /// <summary>
    /// Validator run on the incremental field after its DataSet has been attached, so rules may
    /// depend on the owning dataset.
    /// </summary>
    protected readonly IValidator<DataSetField> IncrementalFieldValidator;

    protected ExtendedIncrementalLoaderEngine(ZaldeTecDatabaseContext zaldeTecDatabase, IIncrementalSource incrementalSource, 
            IIncrementalTarget incrementalTarget, IEtlReloadingLogger reloadingLogger,
            IValidator<DataSetField> incrementalFieldValidator) 
        : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger)
    {
        IncrementalFieldValidator = incrementalFieldValidator;
    }

    /// <summary>
    /// A field counts as found only if both its id matches and its EtlTableId equals the dataset
    /// id. A field that exists but belongs to another dataset is reported as missing
    /// (IncrementalFieldDeleted), not as invalid.
    /// </summary>
    private async Task<DataSetField> ValidateDataSetFieldAsync(IIncrementalCombineContext incrementalContext, 
        DataSet dataSet, CancellationToken cToken = default)
    {
        // проверяем существование поля в наборе данных
        var incrementalField =
            await ZaldeTecDatabase.DataSetFields.FirstOrDefaultAsync(
                dsf => dsf.Id == incrementalContext.IncrementalFieldId
                       && dsf.EtlTableId == dataSet.Id, cToken);
        if (incrementalField is null)
        {
            throw new IncrementalLoadingParametersException(
                "Incremental field",
                $"Cannot find incremental field ({incrementalContext.IncrementalFieldId}) for dataset \"{dataSet.Name}\" ({dataSet.Id})")
            {
                ErrorContext = ActionTypeDataTransfer.IncrementalFieldDeleted
            };
        }

        // The dataset must be attached before validation and before the target is called, since
        // GetMaxIncrementalFieldValueAsync throws when DataSet or its DataSource is null.
        incrementalField.DataSet = dataSet;
        // валидируем 
        var verification = await IncrementalFieldValidator.ValidateAsync(incrementalField, cToken);
        if (!verification.IsValid)
        {
            // All validation messages are joined with newlines into one exception, tagged
            // InvalidIncrementalFieldType so callers can tell it apart from a missing field.
            throw new IncrementalLoadingParametersException(
                "Incremental field", string.Join("\n", verification.Errors))
            {
                ErrorContext = ActionTypeDataTransfer.InvalidIncrementalFieldType
            };
        }

        return incrementalField;
    }
    
    /// <summary>
    /// Extended version - для источников с поддержкой многопоточного чтения состоит из 3 частей
    /// 1) определение максимального значения инкрементального поля в уже загруженных данных
    /// 2) открытия потока данных из источника с условием по найденному максимальному значению инкрементального поля
    /// 3) открытия потока данных в хранилище
    /// чтение из источника параллельно с записью в хранилище для эф-ти памяти
    /// </summary>
    /// <exception cref="IncrementalLoadingParametersException"></exception>
    public override async Task ExecuteIncrementalTransferAsync(T incrementalContext, CancellationToken cToken = default)
    {
        // The dataset is resolved first because the field lookup filters on its id.
        var dataSet = await ValidateDataSetAsync(incrementalContext, cToken);
        var dataSetField = await ValidateDataSetFieldAsync(incrementalContext, dataSet, cToken);

        // The maximum may be null or DBNull when the target table has no rows or only nulls in
        // that column; such values are logged as [NULL] and still passed on.
        var maxIncrementalValue = await IncrementalTarget.GetMaxIncrementalFieldValueAsync(dataSetField, cToken);
        // Post-processing runs before logging and before the source is queried, so the source
        // filter, the log and the replace step all see the same adjusted value.
        maxIncrementalValue = PostProcessingMaxIncrementalValue(incrementalContext, dataSetField.DataType, maxIncrementalValue);
        ReloadingLogger.AddLog(ActionTypeDataTransfer.GetMaxIncrementalValue,
            "Max incremental value: " + (maxIncrementalValue != null && maxIncrementalValue is not DBNull
                ? maxIncrementalValue.ToString()
                : "[NULL]"));

        // The order index is read before the source stream is opened. If the target's last order
        // value is 500, incoming rows are numbered from 501.
        var (maxOrderIndex, orderColumnName) = await IncrementalTarget.GetLastOrderIndexColumnIncrementalInfoAsync(dataSet, cToken);
        //open stream from source
        var (stream, sourceQuery) =
            await IncrementalSource.GetIncrementalStreamedDataAsync(dataSetField, maxIncrementalValue, cToken);
        ReloadingLogger.AddLog(ActionTypeDataTransfer.OpenedIncrementalSourceStream,
            "Opened incremental source stream from datasource \"" + dataSet?.DataSource?.Name + "\"");

        IncrementalDataAppendResult result;

        // The ordered wrapper is disposed in the finally block whether the append succeeds or
        // throws; success logs are written only after the append returns.
        var orderedIncrementalData = stream.CreateOrdered(orderColumnName, maxOrderIndex + 1);
        try
        {
            result = await AppendIncrementalDataStreamAsync(new IncrementalDataStreamContext()
                {
                    DataSetFieldInfo = new DataSetFieldMetaInfo()
                    {
                        DataSet = dataSet,
                        ColumnName = dataSetField.ColumnName,
                        ColumnType = dataSetField.DataType,
                        MaxValue = maxIncrementalValue
                    },
                    IncrementalStream = new IncrementalStreamingData()
                    {
                        ResultStreaming = orderedIncrementalData,
                        StreamingQuery = sourceQuery
                    }
                },
                cToken);
            ReloadingLogger.AddLog(ActionTypeDataTransfer.IncrementalResultInfo, result.GetIncrementalResultString());
            ReloadingLogger.AddLog(ActionTypeDataTransfer.EndSuccess, "Incremental data added successfully");
        }
        finally
        {
            orderedIncrementalData.Dispose();
        }
    }

    /// <summary>
    /// Метод пост-обработки значения Инкрементального поля
    /// </summary>
    protected virtual object? PostProcessingMaxIncrementalValue(T incrementalContext, DataSetFieldDataType valueType,
        object? maxIncrementalValue)
    {
        // Default: the target's maximum is used unchanged.
        return maxIncrementalValue;
    }
}

/// <summary>
/// Расширенная версия загрузчика данных
/// </summary>
internal sealed class IncrementalLoaderByOffsetEngine : ExtendedIncrementalLoaderEngine<IncrementalContextWithFieldAndOffset>
{
    public IncrementalLoaderByOffsetEngine(ZaldeTecDatabaseContext zaldeTecDatabase, IIncrementalSource incrementalSource, IIncrementalTarget incrementalTarget, 
        IEtlReloadingLogger reloadingLogger, IValidator<DataSetField> incrementalFieldValidator) 
            : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger, incrementalFieldValidator)
    {
    }

    /// <summary>
    /// Shifts the maximum back by Offset so the reload window overlaps rows already loaded. With
    /// Numeric max 1000 and offset 7, the source is queried from 993. DateTime and Date subtract
    /// days, Decimal is converted to double first. A null, zero or negative offset, or any other
    /// type, leaves the value as is.
    /// </summary>
    protected override object? PostProcessingMaxIncrementalValue(IncrementalContextWithFieldAndOffset incrementalContext, 
        DataSetFieldDataType valueType, object? maxIncrementalValue)
    {
        // Null or DBNull passes straight through, so an empty target keeps an unfiltered read.
        if(maxIncrementalValue is null or DBNull)
            return maxIncrementalValue;

        var offset = incrementalContext.Offset;
        return offset > 0
            ? valueType switch
            {
                DataSetFieldDataType.DateTime   => ((DateTime)maxIncrementalValue).AddDays(-offset.Value),
                DataSetFieldDataType.Date       => DateOnly.FromDateTime(((DateTime)maxIncrementalValue).AddDays(-offset.Value)),
                DataSetFieldDataType.Numeric      => Convert.ToInt64(maxIncrementalValue) - offset.Value,
                DataSetFieldDataType.Decimal     => Convert.ToDouble(maxIncrementalValue) - offset.Value,
                _ => maxIncrementalValue
            }
            : maxIncrementalValue;
    }

    /// <summary>
    /// Replaces rather than appends: the shifted maximum becomes the start value. Existing rows up
    /// to it are kept, and the freshly read rows are added in the same rebuild.
    /// </summary>
    protected override Task<IncrementalDataAppendResult> AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context,
        CancellationToken cToken = default)
    {
        return IncrementalTarget.ReplaceIncrementalDataStreamAsync(context.DataSetFieldInfo.DataSet,
            context.IncrementalStream.ResultStreaming,
            context.IncrementalStream.StreamingQuery,
            context.DataSetFieldInfo.ColumnName, context.DataSetFieldInfo.MaxValue, context.DataSetFieldInfo.ColumnType, cToken);
    }
}

/// <summary>
/// Простая версия загрузчика данных - без параметров и работы с общим объемом загружаемых данных
/// добавление новых данных без перезаписи - например follow-up
/// </summary>
internal sealed class IncrementalLoaderSimpleEngine : BaseIncrementalLoaderEngine<IncrementalContext>
{
    public IncrementalLoaderSimpleEngine(ZaldeTecDatabaseContext zaldeTecDatabase, IIncrementalSource incrementalSource, IIncrementalTarget incrementalTarget, 
        IEtlReloadingLogger reloadingLogger) 
            : base(zaldeTecDatabase, incrementalSource, incrementalTarget, reloadingLogger)
    {
    }

    /// <summary>
    /// Skips field validation and max-value lookup entirely; the source is asked for the dataset's
    /// stream as a whole.
    /// </summary>
    public override async Task ExecuteIncrementalTransferAsync(IncrementalContext incrementalContext, CancellationToken cToken = default)
    {
        var dataSet = await ValidateDataSetAsync(incrementalContext, cToken);

        var (maxOrderIndex, orderColumnName) = await IncrementalTarget.GetLastOrderIndexColumnIncrementalInfoAsync(dataSet, cToken);
        //open stream from source
        var (stream, sourceQuery) = 
            await IncrementalSource.GetIncrementalStreamedDataAsync(dataSet, cToken);
        ReloadingLogger.AddLog(ActionTypeDataTransfer.OpenedIncrementalSourceStream, "Opened incremental source stream from datasource \"" + dataSet.DataSource.Name + "\"");
        
        IncrementalDataAppendResult result;
        var orderedIncrementalData = stream.CreateOrdered(orderColumnName, maxOrderIndex + 1);
        try
        {
            // This engine's append step reads only DataSet and the stream, so the column name,
            // type and value set here are not passed on to the target.
            result = await AppendIncrementalDataStreamAsync(new IncrementalDataStreamContext()
            {
                DataSetFieldInfo = new DataSetFieldMetaInfo()
                {
                    DataSet = dataSet,
                    ColumnName = string.Empty,
                    ColumnType = default,
                    MaxValue = string.Empty,
                },
                IncrementalStream = new IncrementalStreamingData()
                {
                    ResultStreaming = orderedIncrementalData,
                    StreamingQuery = sourceQuery
                },
            }, cToken);
            ReloadingLogger.AddLog(ActionTypeDataTransfer.IncrementalResultInfo, result.GetIncrementalResultString());
            ReloadingLogger.AddLog(ActionTypeDataTransfer.EndSuccess, "Incremental data added successfully");
        }
        finally
        {
            orderedIncrementalData.Dispose();
        }
    }

    /// <summary>
    /// Adds the ordered stream to the existing table without removing any rows.
    /// </summary>
    protected override Task<IncrementalDataAppendResult> AppendIncrementalDataStreamAsync(IncrementalDataStreamContext context,
        CancellationToken cToken = default)
    {
        return IncrementalTarget.AppendIncrementalDataStreamAsync(context.DataSetFieldInfo.DataSet,
            context.IncrementalStream.ResultStreaming,
            context.IncrementalStream.StreamingQuery, cToken);
    }
}
