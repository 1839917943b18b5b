using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.DataSource;

/// <summary>
/// A new data source: its name, type (a DataSourceType value), description, connection parameters
/// by name, and which data set creation it allows (null means all).
/// </summary>
public class CreateDataSourceRequest
{
    public string Name { get; set; } = null!;

    public int TypeId { get; set; }

    public string? Description { get; set; }

    public Dictionary<string, object> Params { get; set; } = new();

    public DatasetCreationRestriction? DatasetCreationRestriction { get; set; }
}
