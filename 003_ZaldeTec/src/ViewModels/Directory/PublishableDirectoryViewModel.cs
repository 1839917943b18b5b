namespace ZaldeTec.ViewModels.Directory;

/// <summary>
/// A shared directory the user may publish to, with the external ids of its applications.
/// </summary>
public class PublishableDirectoryViewModel
{
    public int Id { get; set; }

    public string Name { get; set; } = null!;

    public List<Guid> Applications { get; set; } = [];
}
