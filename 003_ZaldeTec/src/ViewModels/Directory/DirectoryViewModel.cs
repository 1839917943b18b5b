namespace ZaldeTec.ViewModels.Directory;

/// <summary>
/// Name and description of a directory to create or change.
/// </summary>
public class DirectoryViewModel
{
    public string Name { get; set; } = null!;

    public string? Description { get; set; }
}
