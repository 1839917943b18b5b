namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Import of an application export file that already lies on the server: the file, the directory
/// to place the applications in, and whether data sources and security rules are imported too.
/// </summary>
public sealed class ApplicationImportFromServerRequest
{
    public string FilePath { get; set; }

    public int DirectoryId { get; set; }

    public bool NeedDataSourceExport { get; set; }

    public bool ExportSecurityRules { get; set; }
}
