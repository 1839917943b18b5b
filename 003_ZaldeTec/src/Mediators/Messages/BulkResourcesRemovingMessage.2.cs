/*
 * Declares a message naming a resource type, several resource ids and a deletion stage.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record BulkResourcesRemovingMessage(ResourceType ResourceType, IEnumerable<int> ResourceIds, Enums.EventStage DeletingStage) : IMessage;
