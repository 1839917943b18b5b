using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Infrastructure.Extensions;

public static class AllowOperationExtension
{
    /// <summary>
    /// Returns true only for Read, Update and Delete; every other operation type returns false.
    /// </summary>
    public static bool IsRUD(this AllowOperationType operationType) => 
        operationType == AllowOperationType.Read || 
        operationType == AllowOperationType.Update || 
        operationType == AllowOperationType.Delete;
}
