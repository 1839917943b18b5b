/*
 * Carries one audit entry in display form. The action appears both as a numeric id and as nullable
 * text, alongside the call time, its duration and nullable strings for the user, target object,
 * result, message and host.
 */
using System;

namespace ZaldeTec.ViewModels.Audit
{
    public sealed class ApiAuditViewModel
    {
        public DateTime ActionTime { get; set; }
        public int ActionId { get; set; }
        public string? Action { get; set; }
        public string? UserId { get; set; }
        public string? UserName { get; set; }
        public string? OperationObject { get; set; }
        public string? OperationObjectParams { get; set; }
        public string? OperationObjectId { get; set; }
        /// <summary>
        /// A duration, unlike ActionTime, which is a point in time.
        /// </summary>
        public TimeSpan ResponseTime { get; set; }
        public string? OperationResult { get; set; }
        public string? Message { get; set; }
        public string? HostAddress { get; set; }
    }
}
