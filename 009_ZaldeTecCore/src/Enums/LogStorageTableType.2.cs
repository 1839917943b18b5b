/*
 * Four kinds of audit record table, with AuditRecords as zero.
 */
namespace ZaldeTec.Core.Enums;

public enum LogStorageTableType
{
    AuditRecords,
    ApiAuditRecords,
    EventAuditRecords,
    SecurityAuditRecords
}
