using System.Text.Json.Serialization;
using ZaldeTec.Automapper.Converters;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Graph;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// The graph types the dashboards offer, as PersistentData/graphTypeDataConfigs.json lists them.
/// </summary>
public class GraphTypeSchemaOptions
{
    public List<GraphTypeSchema> Graphs { get; set; } = new();
}

/// <summary>
/// One graph type: its kind, title and place in the list, the shelves (data configs) it takes,
/// and what happens to it when the licence does not allow it.
/// </summary>
public class GraphTypeSchema
{
    public int Id { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// The graph kind; special graphs (licence-gated) implement <see cref="ISpecialGraph"/>.
    /// </summary>
    [JsonConverter(typeof(JsonStringGraphRecordConverter))]
    public IGraph Type { get; set; }

    public string Title { get; set; }

    public List<GraphTypeSchemaDataConfig> DataConfigSchema { get; set; } = new();

    public LicenseAction LicenseAction { get; set; }

    public string LicenseMessage { get; set; }

    public string BlockMessage { get; set; }

    public string LicenseLink { get; set; }
}
