namespace ZaldeTec.ViewModels.DataSource;

/// <summary>
/// Request to change a data source: its name and description, the type and the connection
/// parameters by name.
/// </summary>
public class ChangeDataSourceRequest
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
}
