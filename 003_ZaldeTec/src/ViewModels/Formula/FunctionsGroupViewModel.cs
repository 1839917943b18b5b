namespace ZaldeTec.ViewModels.Formula;

/// <summary>
/// One category of functions offered to the formula editor, under its localized title.
/// </summary>
public class FunctionsGroupViewModel
{
    public string GroupTitle { get; set; } = null!;

    public IEnumerable<FunctionViewModel> Functions { get; set; } = [];
}
