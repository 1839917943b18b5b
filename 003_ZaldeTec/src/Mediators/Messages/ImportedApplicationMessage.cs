/*
 * Message pairing the source application's Guid with the imported application's Guid.
 */
#nullable enable

using System;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Messages;

public sealed record ImportedApplicationMessage(Guid OriginalApplicationId, Guid ImportedApplicationId) : IMessage;
