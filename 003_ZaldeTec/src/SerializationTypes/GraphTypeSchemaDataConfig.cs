using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// One data-config shelf of a graph type's schema (graphTypeDataConfigs.json): the shelf's key in
/// a dashboard item's DataConfigs and how many items it takes.
/// </summary>
public class GraphTypeSchemaDataConfig
{
    /// <summary>The shelf's key in DataConfigs, e.g. "categories" or "values".</summary>
    public string Name { get; set; }

    public string Title { get; set; }

    public GraphDataConfigSchemaType Type { get; set; }

    /// <summary>The number of items the shelf keeps.</summary>
    public int Max { get; set; }

    /// <summary>When nonzero, a larger limit used while handling the data; 0 means Max applies.</summary>
    public int MaxHandle { get; set; }

    public GraphTypeSchemaMinFieldsCount? MinFieldsCount { get; set; }

    /// <summary>Shelf key → limit: once that shelf holds Qty items, this shelf keeps at most OverrideMax.</summary>
    public Dictionary<string, GraphTypeSchemaLockOn>? LockOn { get; set; }

    /// <summary>Shelf key → count: once that shelf holds this many items, this shelf is dropped.</summary>
    public Dictionary<string, int>? HideOn { get; set; }
}

/// <summary>The minimum number of fields a shelf needs, possibly counted together with related shelves.</summary>
public class GraphTypeSchemaMinFieldsCount
{
    public int Count { get; set; }

    public string[]? Related { get; set; }
}

public class GraphTypeSchemaLockOn
{
    public int Qty { get; set; }

    public int OverrideMax { get; set; }
}
