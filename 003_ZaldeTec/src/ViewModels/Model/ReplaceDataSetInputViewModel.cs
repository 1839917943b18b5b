namespace ZaldeTec.ViewModels.Model;

/// <summary>
/// Body of the model's replace-dataset request: the data set of the model to replace and the one
/// that takes its place.
/// </summary>
public sealed class ReplaceDataSetInputViewModel
{
    public int FromId { get; set; }

    public int ToId { get; set; }
}
