/*
 * Message announcing a deletion stage for a resource, which is identified by its type together
 * with its id.
 */
#nullable enable

using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record ResourceRemovingMessage(ResourceType ResourceType, int ResourceId, EventStage DeletingStage) : IMessage;
