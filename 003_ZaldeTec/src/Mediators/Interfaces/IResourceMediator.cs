/*
 * Mediator that is notified of changes to resources with int ids.
 */
using System.Collections.Generic;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Mediators.Interfaces;

public interface IResourceMediator
{
    Task Notify(IResource<int> resource, ChangeType changeType, CancellationToken cToken = default);
    /// <summary>
    /// Batch overload: one ChangeType applies to the whole read-only list.
    /// </summary>
    Task Notify(IReadOnlyList<IResource<int>> resource, ChangeType changeType, CancellationToken cToken = default);
}
