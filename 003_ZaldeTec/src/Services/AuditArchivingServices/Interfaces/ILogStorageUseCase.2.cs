using ZaldeTec.Core.Enums;
using System.Threading.Tasks;

namespace ZaldeTec.Services.AuditArchivingServices.Interfaces;

/// <summary>
/// The storage type selects which log is processed on this call. No cancellation token is taken.
/// </summary>
public interface ILogStorageUseCase
{
    /// <summary>
    /// "Вычищение" журнала из незакрытых записей
    /// </summary>
    /// <param name="logStorageType">Тип ResourceType - аудита, или отчётов по работе с данными</param>
    /// <returns></returns>
    Task ExecuteAsync(LogStorageType logStorageType);
}
