namespace ZaldeTec.ViewModels.Model;

/// <summary>
/// One data set of <see cref="ApplicationDataSetsViewModel"/> and its place on the model canvas.
/// </summary>
public sealed class ApplicationDataSetViewModel
{
    /// <summary>
    /// Id of the data set (or of the section access table).
    /// </summary>
    public int Id { get; set; }

    public int? X { get; set; }

    public int? Y { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }
}
