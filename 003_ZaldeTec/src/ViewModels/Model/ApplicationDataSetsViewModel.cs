namespace ZaldeTec.ViewModels.Model;

/// <summary>
/// The data sets of an application's model with their places on the model canvas (body of
/// POST model). Data sets left out are unlinked from the model.
/// </summary>
public sealed class ApplicationDataSetsViewModel
{
    /// <summary>
    /// External id of the application.
    /// </summary>
    public Guid ApplicationId { get; set; }

    public List<ApplicationDataSetViewModel> DataSets { get; set; }
}
