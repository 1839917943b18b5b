/*
 * Message pairing an application's integer id with the id of its duplicate.
 */
#nullable enable

using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Messages;

public sealed record DuplicatedApplicationMessage(int OriginalApplicationId, int DuplicatedApplicationId) : IMessage;
