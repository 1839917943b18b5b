/*
 * Message announcing a stage of loading the data set identified by DataSetId.
 */
#nullable enable

using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record DataSetLoadingMessage(int DataSetId, DataSetLoadingEventStage LoadingStage) : IMessage;
