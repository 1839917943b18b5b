/*
 * Message carrying an application's affected data set ids, the change type and the stage; the id
 * sequence is kept by reference.
 */
#nullable enable
using System;
using System.Collections.Generic;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record DataSetsUpdatingInModelMessage(int ApplicationId, IEnumerable<int> DataSetIds, EventChangeType ChangeType, EventStage UpdatingStage) : IMessage;
