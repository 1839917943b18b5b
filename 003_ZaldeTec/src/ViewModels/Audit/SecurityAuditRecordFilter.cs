/*
 * Holds optional per-column criteria for querying SecurityAuditRecord entities and turns them into
 * predicate expressions. GetFilters gives Bind a callback that pairs each of the twelve filter
 * properties with the record member of the same name. It returns the sequence of
 * Expression<Func<SecurityAuditRecord, bool>> that Bind yields.
 */
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.ViewModels.Audit;

public record SecurityAuditRecordFilter: IQueryFilter<SecurityAuditRecord>
{
    /// <summary>
    /// Enum-typed columns (Action, ImportanceLevel) take a PropertyFilter, ActionTime takes a
    /// DateFilter and the text columns take a StringFilter, so each criterion matches its entity
    /// column type.
    /// </summary>
    public PropertyFilter<SecurityLoggableAction>? Action { get; set; }
    public DateFilter? ActionTime { get; set; }
    public StringFilter? ClientAddress { get; set; }
    public StringFilter? ServerName { get; set; }
    public PropertyFilter<ImportanceLevel>? ImportanceLevel { get; set; }    
    public StringFilter? Message { get; set; }
    public StringFilter? OperationObject { get; set; }
    public StringFilter? OperationObjectName { get; set; }
    public StringFilter? OperationObjectAddress { get; set; }
    public StringFilter? OperationResult { get; set; }
    public StringFilter? OperationSubject { get; set; }
    public StringFilter? OperationSubjectAddress { get; set; }

    public IEnumerable<Expression<Func<SecurityAuditRecord, bool>>> GetFilters()
    {
        // Each binding pairs a filter with a selector lambda rather than a property name string,
        // so renaming an entity property breaks compilation here instead of failing at query time.
        return this.Bind(bindings =>
        {
            bindings.Add(Action, x => x.Action);
            bindings.Add(ActionTime, x => x.ActionTime);
            bindings.Add(ClientAddress, x => x.ClientAddress);
            bindings.Add(ServerName, x =>x.ServerName);
            bindings.Add(ImportanceLevel, x =>x.ImportanceLevel);
            bindings.Add(Message, x => x.Message);
            bindings.Add(OperationObject, x => x.OperationObject);
            bindings.Add(OperationObjectName, x => x.OperationObjectName);
            bindings.Add(OperationObjectAddress, x => x.OperationObjectAddress);
            bindings.Add(OperationResult, x => x.OperationResult);
            bindings.Add(OperationSubject, x => x.OperationSubject);
            bindings.Add(OperationSubjectAddress, x => x.OperationSubjectAddress);
        });
    }
}
