/*
 * Mediator that is notified with an ApplicationDataSet and the kind of change applied to it.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.Core.Enums;
using System.Threading.Tasks;

namespace ZaldeTec.Mediators.Interfaces;

public interface IApplicationDataSetMediator
{
    Task Notify(ApplicationDataSet applicationDataSet, ChangeType changeType);
}
