using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Messages;

namespace ZaldeTec.Core.Interfaces.Services.Emails;

/// <summary>
/// Отправка информации на почту
/// </summary>
public interface IEmailInfoService
{
    /// <summary>
    /// Отправка сообщения о том, что часть логов будет перезаписаны
    /// </summary>
    /// <param name="storageLogType">Тип лога</param>
    /// <param name="overflowTime">Количество дней, в течение которых лог будет храниться</param>
    /// <param name="currentLogSize">Текущий размер</param>
    /// <returns>Информация об отправке</returns>
    Task<EmailSentMessage> SendMessageAboutOverflowLogStorageAsync(LogStorageType storageLogType, string overflowTime, long currentLogSize);
}
