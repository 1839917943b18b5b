using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Extensions;

public static class AllowOperationExtension
{
    /// <summary>
    /// Returns true only for All, Rud and Ud; every other operation type returns false.
    /// </summary>
    public static bool IsRUD(this AllowOperationType operationType) => 
        operationType == AllowOperationType.All || 
        operationType == AllowOperationType.Rud || 
        operationType == AllowOperationType.Ud;
}
