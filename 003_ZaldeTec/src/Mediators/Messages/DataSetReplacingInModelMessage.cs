/*
 * Message announcing a stage of replacing one data set with another in an application's model.
 */
#nullable enable

using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record DataSetReplacingInModelMessage(int ApplicationId, int FromDataSetId, int ToDataSetId, EventStage ReplacingStage) : IMessage;
