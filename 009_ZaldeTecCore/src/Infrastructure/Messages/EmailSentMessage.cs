using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Core.Infrastructure.Messages;

/// <summary>
/// Сообщение об отправке e-mail.<br />
/// [ru]Содержит путь до EmailSetting, текущий размер лога (не папки!)[/ru]
/// </summary>
public sealed class EmailSentMessage : IMessage
{
    /// <summary>
    /// Log file storage type.
    /// </summary>
    /// <seealso cref="LogStorageType"/>
    public LogStorageType LogStorageType { get; set; }

    /// <summary>
    /// EmailSetting and Former setting combined values path
    /// </summary>
    public string EmailSetting { get; set; }

    /// <summary>
    /// Log file current size.
    /// </summary>
    public long CurrentStorageSize { get; set; }
    /// <summary>
    /// Body of the sent e-mail; no format or length rule is applied to it here.
    /// </summary>
    public string MessageBody { get; set; }
}
