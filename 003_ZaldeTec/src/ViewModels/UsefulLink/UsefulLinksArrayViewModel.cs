namespace ZaldeTec.ViewModels.UsefulLink;

/// <summary>
/// The list of useful links.
/// </summary>
public sealed class UsefulLinksArrayViewModel
{
    public List<UsefulLinkResponse> Data { get; set; } = [];
}
