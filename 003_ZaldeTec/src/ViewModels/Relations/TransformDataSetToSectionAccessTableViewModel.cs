namespace ZaldeTec.ViewModels.Relations;

/// <summary>
/// Body of the request that makes a section access table of a dataset: the application (its
/// external id) the table is made for.
/// </summary>
public sealed class TransformDataSetToSectionAccessTableViewModel
{
    public Guid ApplicationId { get; set; }
}
