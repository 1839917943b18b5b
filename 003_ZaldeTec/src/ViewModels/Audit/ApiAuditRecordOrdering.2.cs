/*
 * Holds per-column sort directions for ApiAuditRecord queries and turns them into PropertySort
 * entries through the Bind extension. GetOrdering pairs each direction with a key selector for the
 * record member it sorts. Text keys are normalized before comparison.
 */
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit
{
    public record ApiAuditRecordOrdering : IQueryOrdering<ApiAuditRecord>
    {
        public SortDirection Action { get; set; }
        public SortDirection ActionTime { get; set; }
        public SortDirection Message { get; set; }
        public SortDirection OperationObject { get; set; }
        public SortDirection OperationOBjectName { get; set; }
        public SortDirection OperationObjectId { get; set; }
        public SortDirection UserId { get; set; }
        public SortDirection UserName { get; set; }
        public SortDirection OperationResult { get; set; }
        public SortDirection HostAddress { get; set; }

        public IEnumerable<PropertySort<ApiAuditRecord>> GetOrdering() =>
            this.Bind(bindings =>
            {
                // Action and ActionTime sort on their raw enum and date values, with no
                // normalization.
                bindings.Add(Action, x => x.Action);
                bindings.Add(ActionTime, x => x.ActionTime);
                // Blank or whitespace-only text maps to null and other text is trimmed. For
                // example, "  Error" sorts as "Error", while "" and "   " sort together with null.
                // The five bindings below follow the same rule.
                bindings.Add(Message, x => string.IsNullOrWhiteSpace(x.Message) ? null : x.Message.Trim());
                bindings.Add(OperationObject, x => string.IsNullOrWhiteSpace(x.OperationObject) ? null : x.OperationObject.Trim());
                bindings.Add(UserName, x => string.IsNullOrWhiteSpace(x.UserName) ? null : x.UserName.Trim());
                bindings.Add(OperationResult, x => string.IsNullOrWhiteSpace(x.OperationResult) ? null : x.OperationResult.Trim());
                bindings.Add(UserId, x => string.IsNullOrWhiteSpace(x.UserId) ? null : x.UserId.Trim());
                bindings.Add(HostAddress, x => string.IsNullOrWhiteSpace(x.HostAddress) ? null : x.HostAddress.Trim());
            });
    }
}
