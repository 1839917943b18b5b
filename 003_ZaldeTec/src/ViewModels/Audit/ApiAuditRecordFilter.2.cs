/*
 * Holds optional search criteria for ApiAuditRecord queries and turns them into LINQ predicate
 * expressions. GetFilters passes a callback to the Bind extension, which pairs each filter
 * property added there with a selector for the matching ApiAuditRecord member. It returns whatever
 * expressions Bind builds from those pairs.
 */
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Extensions;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit
{
    public record ApiAuditRecordFilter : IQueryFilter<ApiAuditRecord>
    {
        /// <summary>
        /// Typed on the LoggableAction enum, so records are matched by enum value rather than by
        /// text.
        /// </summary>
        public PropertyFilter<LoggableAction> Action { get; set; }
        public DateFilter ActionTime { get; set; }
        public StringFilter Message { get; set; }
        public StringFilter OperationObject { get; set; }
        public StringFilter OperationOBjectName { get; set; }
        public StringFilter OperationObjectId { get; set; }
        public StringFilter UserId { get; set; }
        public StringFilter UserName { get; set; }
        public StringFilter OperationResult { get; set; }
        public StringFilter HostAddress { get; set; }

        public IEnumerable<Expression<Func<ApiAuditRecord, bool>>> GetFilters() =>
            this.Bind(bindings =>
            {
                bindings.Add(Action, x => x.Action);
                bindings.Add(ActionTime, x => x.ActionTime);
                bindings.Add(Message, x => x.Message);
                bindings.Add(OperationObject, x => x.OperationObject);
                bindings.Add(UserName, x => x.UserName);
                bindings.Add(OperationResult, x => x.OperationResult);
                bindings.Add(UserId, x => x.UserId);
                bindings.Add(HostAddress, x => x.HostAddress);
            });
    }
}
