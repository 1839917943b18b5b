/*
 * Mail attachment whose name, MIME type and stream the service turns into a base64 attachment
 * part.
 */
using ZaldeTec.Core.Interfaces.Messages;

namespace ZaldeTec.Mails.Messages;

public sealed record MemoryStreamAttachment(String Name, String ContentType, MemoryStream File) : IAttachment<MemoryStream>
{
    public String Name { get; set; } = Name;
    public String ContentType { get; set; } = ContentType;
    public MemoryStream File { get; set; } = File;
}
