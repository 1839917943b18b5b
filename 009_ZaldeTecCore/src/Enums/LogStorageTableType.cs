/*
 * Names four audit record tables, numbered 0 to 3.
 */
namespace ZaldeTec.Core.Enums;

public enum LogStorageTableType
{
    AuditRecords = 0,

    ApiAuditRecords = 1,

    EventAuditRecords = 2,

    SecurityAuditRecords = 3
}
