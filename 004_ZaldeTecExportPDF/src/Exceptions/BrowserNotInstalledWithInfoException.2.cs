/*
 * A specialisation of BrowserNotInstalledException that also records the id and name of the
 * affected item. Each constructor unpacks the tuple into read-only properties and forwards any
 * message and inner exception to the base.
 */
namespace ZaldeTec.ExportPDF.Exceptions;

public sealed class BrowserNotInstalledWithInfoException : BrowserNotInstalledException
{
    public int Id { get; }
    public string Name { get; }

    /// <summary>
    /// Without a message, the base parameterless constructor runs implicitly, so only Id and Name
    /// carry information.
    /// </summary>
    public BrowserNotInstalledWithInfoException((int id, string name) itemInfo)
    {
        Id = itemInfo.id;
        Name = itemInfo.name;
    }

    public BrowserNotInstalledWithInfoException((int id, string name) itemInfo, string? message) : base(message)
    {
        Id = itemInfo.id;
        Name = itemInfo.name;
    }

    public BrowserNotInstalledWithInfoException((int id, string name) itemInfo, string? message, Exception? inner) : base(message, inner)
    {
        Id = itemInfo.id;
        Name = itemInfo.name;
    }
}
