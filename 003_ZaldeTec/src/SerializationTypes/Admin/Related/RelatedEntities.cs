namespace ZaldeTec.SerializationTypes.Admin.Related;

/// <summary>
/// Base of the admin page views of a resource that list what the resource is connected with.
/// </summary>
public abstract class RelatedEntities
{
    /// <summary>
    /// Resources connected with this one; filled by IRelatedEntitiesService.
    /// </summary>
    public ConnectedResources? ConnectedResources { get; set; }

    /// <summary>
    /// Security rules connected with this one; filled by IRelatedEntitiesService.
    /// </summary>
    public ConnectedRules? ConnectedRules { get; set; }
}

/// <summary>
/// Resources connected with a resource, by kind; kinds that do not apply stay null.
/// </summary>
public sealed class ConnectedResources
{
    public EntityReference? Directory { get; set; }

    public List<EntityReference>? Applications { get; set; }

    public List<EntityReference>? Dashboards { get; set; }

    public List<EntityReference>? Visualizations { get; set; }

    public List<EntityReference>? DataSets { get; set; }

    public List<EntityReference>? DataSources { get; set; }

    /// <summary>
    /// Data sets joined into a data set.
    /// </summary>
    public List<EntityReference>? JoinedDataSets { get; set; }

    /// <summary>
    /// Data sets united with a data set.
    /// </summary>
    public List<EntityReference>? UnionedDataSets { get; set; }

    /// <summary>
    /// The data set a sub-dataset was made from.
    /// </summary>
    public EntityReference? ParentDataset { get; set; }
}

/// <summary>
/// Security rules connected with a resource.
/// </summary>
public sealed class ConnectedRules
{
    public List<EntityReference>? Rules { get; set; }

    /// <summary>
    /// Rules on the application's model (applications only).
    /// </summary>
    public List<EntityReference>? ModelRules { get; set; }
}

/// <summary>
/// Id and name of a connected resource.
/// </summary>
public sealed class EntityReference
{
    public int Id { get; set; }

    public string? Name { get; set; }
}

