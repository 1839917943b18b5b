using ZaldeTec.Core.Enums;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// A data set as its card shows it: the data set with its fields and parameters, the data sets
/// and applications it is related to, the user's access and the state of its loads.
/// </summary>
public class GetDataSetByIdViewModel
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public DateTime? DateModified { get; set; }

    public string? OwnerId { get; set; }

    public string? OwnerName { get; set; }

    /// <summary>
    /// Data sets linked to this one by model relationships.
    /// </summary>
    public List<RelatedDataSetViewModel>? RelatedSets { get; set; }

    /// <summary>
    /// Applications that use the data set.
    /// </summary>
    public List<RelatedApplicationViewModel>? RelatedApplications { get; set; }

    public int DataSourceId { get; set; }

    /// <summary>
    /// Parameters of the data set by name, prepared for the response.
    /// </summary>
    public Dictionary<string, string>? Params { get; set; }

    /// <summary>
    /// Fields, ordered by column alias.
    /// </summary>
    public IEnumerable<DataSetFieldViewModel>? Fields { get; set; }

    /// <summary>
    /// Operations the user may perform on the data set.
    /// </summary>
    public ResourceModifierViewModel? AccessModifiers { get; set; }

    /// <summary>
    /// Type of the data warehouse the data set is loaded into; null for a direct data set.
    /// </summary>
    public DataSourceType? DwhSourceTypeId { get; set; }

    public bool HasChildren { get; set; }

    public bool IsChild { get; set; }

    public bool IsDirect { get; set; }

    public int? ParentDatasetId { get; set; }

    /// <summary>
    /// Problems found while the card was built.
    /// </summary>
    public List<string>? Errors { get; set; }

    /// <summary>
    /// End of the last successful load.
    /// </summary>
    public DateTime? LastSuccessDataTransfer { get; set; }
}

/// <summary>
/// A data set linked to another by model relationships.
/// </summary>
public class RelatedDataSetViewModel
{
    public int Id { get; set; }

    public string? Name { get; set; }
}

/// <summary>
/// An application that uses a data set.
/// </summary>
public class RelatedApplicationViewModel
{
    /// <summary>
    /// Public (external) id of the application.
    /// </summary>
    public Guid Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Icon of the application in Base64; empty without an icon.
    /// </summary>
    public string? Icon { get; set; }
}
