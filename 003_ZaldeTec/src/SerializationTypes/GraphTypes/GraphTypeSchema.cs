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

/// <summary>
/// One shelf of a graph type: its name (the data config key), title and kind, how many items it
/// keeps, and the rules that hide it or lower its limit when other shelves fill up.
/// </summary>
public class GraphTypeSchemaDataConfig
{
    public string Name { get; set; }

    public string Title { get; set; }

    public GraphDataConfigSchemaType Type { get; set; }

    /// <summary>
    /// Items the shelf keeps.
    /// </summary>
    public int Max { get; set; }

    /// <summary>
    /// When not 0 and exceeded, the shelf is cut to this many items instead of Max.
    /// </summary>
    public int MaxHandle { get; set; }

    public GraphTypeSchemaMinFieldsCount? MinFieldsCount { get; set; }

    /// <summary>
    /// Per other shelf: once it holds Qty items, this shelf keeps at most OverrideMax.
    /// </summary>
    public Dictionary<string, GraphTypeSchemaLockOn>? LockOn { get; set; }

    /// <summary>
    /// Per other shelf: once it holds this many items, this shelf is dropped.
    /// </summary>
    public Dictionary<string, int>? HideOn { get; set; }
}

/// <summary>
/// The fewest fields a shelf needs, counted together with the related shelves.
/// </summary>
public class GraphTypeSchemaMinFieldsCount
{
    public int Count { get; set; }

    public string[]? Related { get; set; }
}

/// <summary>
/// A limit a shelf takes once another shelf holds Qty items.
/// </summary>
public class GraphTypeSchemaLockOn
{
    public int Qty { get; set; }

    public int OverrideMax { get; set; }
}
