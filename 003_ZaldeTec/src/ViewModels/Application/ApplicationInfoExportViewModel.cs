namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// An application as returned after it is created, changed or read.
/// </summary>
public class ApplicationInfoExportViewModel
{
    /// <summary>
    /// External id of the application.
    /// </summary>
    public Guid ApplicationId { get; set; }

    /// <summary>
    /// External id of the application this one was copied from, if any.
    /// </summary>
    public Guid? ApplicationOriginalId { get; set; }

    public string Name { get; set; } = null!;

    public string? Description { get; set; }

    public int DirectoryId { get; set; }

    /// <summary>
    /// The icon as Base64 text.
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// The data source of the application (the warehouse when it has loaded data sets); 0 if
    /// none.
    /// </summary>
    public int DatasourceId { get; set; }

    public string? DatasourceName { get; set; }

    public ResourceModifierViewModel? AccessModifiers { get; set; }
}
