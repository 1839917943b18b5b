/*
 * Record announcing that several resources of one type are being removed, at the given stage.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record BulkResourcesRemovingMessage(ResourceType ResourceType,
    IEnumerable<int> ResourceIds,
    EventStage DeletingStage) : IMessage;
