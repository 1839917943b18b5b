using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.DataSource;

/// <summary>
/// Request to create a data source: its name and description, the type, the connection parameters
/// by name and which kinds of data sets may be built on it.
/// </summary>
public class CreateDataSourceRequest
{
    public string Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Number of the data source type (DataSourceType).
    /// </summary>
    public int TypeId { get; set; }

    /// <summary>
    /// Connection parameters by name; passwords and tokens arrive in plain text.
    /// </summary>
    public Dictionary<string, string> Params { get; set; } = new();

    /// <summary>
    /// Which data sets may be created on the source; null means no restriction.
    /// </summary>
    public DatasetCreationRestriction? DatasetCreationRestriction { get; set; }
}
