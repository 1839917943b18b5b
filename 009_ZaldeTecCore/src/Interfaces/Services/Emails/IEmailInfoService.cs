/*
 * Sends log storage notices for storage that is near or over its limit. Each call takes the
 * maximum size, the current size and the storage type, and returns the sent message.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Messages;

namespace ZaldeTec.Core.Interfaces.Services.Emails;

public interface IEmailInfoService
{
    Task<EmailSentMessage> SendMessageLogStorageCloseToOverflowAsync(long maxLogSize, long currentLogSize,
        LogStorageType storageLogType, CancellationToken cToken);
    
    /// <summary>
    /// Adds an overflow time, passed in as a ready-made string.
    /// </summary>
    Task<EmailSentMessage> SendMessageLogStorageCloseToOverflowWithForecastAsync(string overflowTime, long maxLogSize, long currentLogSize,
        LogStorageType storageLogType, CancellationToken cToken);
    
    Task<EmailSentMessage> SendMessageLogStorageOverflowAsync(long maxLogSize, long currentLogSize,
        LogStorageType storageLogType, CancellationToken cToken);
}
