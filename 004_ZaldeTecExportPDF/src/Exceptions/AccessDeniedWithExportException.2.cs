/*
 * A business exception that records the id and name of the item it concerns. Each constructor
 * unpacks the tuple into two read-only properties and passes any message and inner exception on to
 * the base class.
 */
using ZaldeTec.Core.Exceptions;


namespace ZaldeTec.ExportPDF.Exceptions;

public sealed class AccessDeniedWithExportException : BusinessException
{
    public int Id { get; }
    public string Name { get; }

    /// <summary>
    /// With no message given, the implicit parameterless base constructor runs, so only the item id
    /// and name are set.
    /// </summary>
    public AccessDeniedWithExportException((int id, string name) itemInfo)
    {
        Id = itemInfo.id;
        Name = itemInfo.name;
    }

    public AccessDeniedWithExportException((int id, string name) itemInfo, string? message) : base(message)
    {
        Id = itemInfo.id;
        Name = itemInfo.name;
    }

    public AccessDeniedWithExportException((int id, string name) itemInfo, string? message, Exception? inner) : base(message, inner)
    {
        Id = itemInfo.id;
        Name = itemInfo.name;
    }
}
